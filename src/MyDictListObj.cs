/*
 * Holds one dictionary entry's display data as a Xamarin.Forms bindable object, with child entries
 * kept in Items and ordering by SortKey. CDictListSearchResult pairs a found entry with a list
 * index and an object index, both -1 until set. The phonetic and audio getters derive bracketed
 * display text and visibility flags from stored values. Caption and MyTag changes are raised
 * through the redeclared PropertyChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace VTA
{
	public class CDictListSearchResult
    {
		public CDictListObj Item = null;
		public int ListIdx = -1;
		public int ObjIdx = -1;
        public CDictListSearchResult()
        {

        }
    }
	public class CDictListObj : BindableObject, IComparable<CDictListObj>, INotifyPropertyChanged
	{
		/// <summary>
		/// Because MyTag is stored through the bindable-property system, setting it also goes
		/// through the overridden OnPropertyChanged below.
		/// </summary>
		public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object), typeof(CMyButton), null, BindingMode.OneWay);
		public object MyTag
		{
			get { return GetValue(MyTagProperty); }
			set { SetValue(MyTagProperty, value); }
		}

		private string m_Caption;
		public string Caption { get { return m_Caption; } set { m_Caption = value; OnPropertyChanged("Caption"); } }

		public int Unit { get; set; }
		public int Page { get; set; }

		public bool IsRoot { get; set; }
		public bool IsExpanded { get; set; }
		public string ID { get; set; }
		public string sSortOrder { get; set; }
		public FormattedString Word { get; set; }
		public string WordPlain { get; set; }
		public string SortKey { get; set; }
		public string SearchKey { get; set; }

		private string m_PhoneticS = "";
		/// <summary>
		/// The getter wraps a non-empty value in brackets, so a stored "ab" reads as "[ab]". Null
		/// or empty reads as "", and the matching visibility flag is then false.
		/// </summary>
		public string PhoneticS { get { if (m_PhoneticS != "" && m_PhoneticS != null) return "[" + m_PhoneticS + "]"; else return "";} set { m_PhoneticS = value; } }
		public bool PhoneticS_Visibility { get { return m_PhoneticS != null && m_PhoneticS != ""; } }
		
		private string m_PhoneticT = "";
		public string PhoneticT { get { if (m_PhoneticT != "" && m_PhoneticT != null) return "[" + m_PhoneticT + "]"; else return ""; } set { m_PhoneticT = value; } }
		public bool PhoneticT_Visibility { get { return m_PhoneticT != null && m_PhoneticT != ""; } }

		public FormattedString Translation { get; set; }
		public string TranslationPlain { get; set; }
		public string Context { get; set; }

		public string Audio { get; set; }
		/// <summary>
		/// The setter is empty, so writes have no effect and the value always follows Audio.
		/// </summary>
		public bool ShowAudio { get { return Audio != "" && Audio != null; } set { } }
		public string AudioSource { get; set; }
		public bool ShowAudioSource { get { return AudioSource != "" && AudioSource != null; } set { } }
		public string Kontextsatz_Text { get; set; }
		public string ImageSource { get; set; }
		public string ImageTarget { get; set; }
		public bool IsSelected { get; set; }
		public bool IsSelectedVisibility { get { return IsSelected; } }
		public bool IsLastItem { get; set; }
		public bool IsLastItemVisibility { get { return !IsLastItem; } }

		public int nSortIdx = -1;

		/// <summary>
		/// Hides the base event; the interface maps to this one, so bindings subscribe here.
		/// </summary>
		public new event PropertyChangedEventHandler PropertyChanged;
		public List<CDictListObj> Items;

		public CDictListObj()
		{
			// Items starts empty rather than null.
			Items = new List<CDictListObj>();
			Unit = -1; Page = -1;
        }

		~CDictListObj()
		{
			Items.Clear();
			Items = null;
		}

		public int CompareTo(CDictListObj other)
		{
			// A null value means that this object is greater.
			if (other == null)
				return 1;
			// SortKey must be set on this instance, while an other entry with a null SortKey
			// compares as smaller.
			return SortKey.CompareTo(other.SortKey);
		}
		
		protected override void OnPropertyChanged(string name)
		{
			// With no subscribers the event is not raised.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

}
