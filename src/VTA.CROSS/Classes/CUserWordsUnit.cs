using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xamarin.Forms;

using Plugin.SimpleAudioPlayer;
using Newtonsoft.Json;

namespace VTA
{

    [Serializable]
    public class CUserWordsUnit : BindableObject, INotifyPropertyChanged
    {
        #region initialization
        public CUserWordsUnit()
        {
            m_Items = new List<CUserWordsUnit>();

            if (aDP == null)
                aDP = App.DataProvider.DataPool;
        }

        public CUserWordsUnit(List<CProductDatapoolItem> DP)
        {
            m_Items = new List<CUserWordsUnit>();

            aDP = DP;
        }

        ~CUserWordsUnit()
        {
            try
            {
                if (m_Items != null)
                    m_Items.Clear();
                m_Items = null;

                if (m_ItemsAll != null)
                    m_ItemsAll.Clear();
                m_ItemsAll = null;
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
        }
        #endregion



        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected override void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion


        #region variables (browsable)
        // these properties are only browsable!!

        [JsonProperty(PropertyName = "ID")]		//browsable
        public String ID
        {
            get { return m_nID; }
            set
            {
                m_nID = value;
                OnPropertyChanged("ID");
            }
        }
        private String m_nID = "";

        [JsonIgnore]							//browsable
        public int Display
        {
            get { return m_nDisplay; }
            set
            {
                m_nDisplay = value;
                OnPropertyChanged("Display");
            }
        }
        private int m_nDisplay = -1;

        public static readonly BindableProperty m_CaptionPlain = BindableProperty.Create("CaptionPlain", typeof(String), typeof(CUserWordsUnit), "");
        [JsonIgnore] // JsonIgnore, as property is based on BindingProperty and client always calculates it after load!
        public String CaptionPlain								//browsable
        {
            get { return (String)GetValue(m_CaptionPlain); }
            set { SetValue(m_CaptionPlain, value); }
        }

        [JsonIgnore]            // client calculates set always at runtime
        public int Source		//index specifying the source language in the DATAPOOL				//browsable
        {
            get { return m_nSource; }
            set
            {
                m_nSource = value;
                OnPropertyChanged("Source");
            }
        }
        private int m_nSource = -1;

        public static readonly BindableProperty m_SourceText = BindableProperty.Create("SourceText", typeof(string), typeof(CUserWordsUnit), "");
        [JsonIgnore] // JsonIgnore, as property is based on BindingProperty and client always calculates it after load!
        public String SourceText
        {
            get { return (String)GetValue(m_SourceText); }
            set { SetValue(m_SourceText, value); }
        }

        [JsonIgnore] // client calculates set always at runtime
        public int Target		//index specifying the target language in the DATAPOOL				//browsable
        {
            get { return m_nTarget; }
            set
            {
                m_nTarget = value;
                OnPropertyChanged("Target");
            }
        }
        private int m_nTarget = -1;

        public static readonly BindableProperty m_TargetText = BindableProperty.Create("TargetText", typeof(string), typeof(CUserWordsUnit), "");
        [JsonIgnore] // JsonIgnore, as property is based on BindingProperty and client always calculates it after load!
        public String TargetText
        {
            get { return (String)GetValue(m_TargetText); }
            set { SetValue(m_TargetText, value); }
        }

        [JsonIgnore] // client calculates set always at runtime
        public int Context		//index specifying a context sentence in the DATAPOOL				//browsable
        {
            get { return m_nContext; }
            set
            {
                m_nContext = value;
                OnPropertyChanged("Context");
            }
        }
        private int m_nContext = -1;

        public static readonly BindableProperty m_ContextText = BindableProperty.Create("ContextText", typeof(string), typeof(CUserWordsUnit), "");
        [JsonIgnore] // JsonIgnore, as property is based on BindingProperty and client always calculates it after load!
        public String ContextText
        {
            get { return (String)GetValue(m_ContextText); }
            set { SetValue(m_ContextText, value); }
        }

        [JsonIgnore] // client calculates set always at runtime
        public int Image		//index specifying an image in the DATAPOOL (pic)				//browsable
        {
            get { return m_nImage; }
            set
            {
                m_nImage = value;
                OnPropertyChanged("Image");
            }
        }
        private int m_nImage = -1;

        public static readonly BindableProperty m_ImageText = BindableProperty.Create("ImageText", typeof(string), typeof(CUserWordsUnit), "");
        [JsonIgnore] // JsonIgnore, as property is based on BindingProperty and client always calculates it after load!
        public String ImageText
        {
            get { return (String)GetValue(m_ImageText); }
            set { SetValue(m_ImageText, value); }
        }

        [JsonIgnore] // client calculates set always at runtime
        public int Audio		//index specifying a sound in the DATAPOOL having the pronounciation of the source word				//browsable
        {
            get { return m_nAudio; }
            set
            {
                m_nAudio = value;
                OnPropertyChanged("Audio");
            }
        }
        private int m_nAudio = -1;

        public static readonly BindableProperty m_AudioText = BindableProperty.Create("AudioText", typeof(string), typeof(CUserWordsUnit), "");
        [JsonIgnore] // JsonIgnore, as property is based on BindingProperty and client always calculates it after load!
        public String AudioText
        {
            get { return (String)GetValue(m_AudioText); }
            set { SetValue(m_AudioText, value); }
        }

        [JsonProperty(PropertyName = "IsRoot")]					//browsable
        public bool IsRoot
        {
            get { return m_IsRoot; }
            set { m_IsRoot = value; }
        }
        private bool m_IsRoot = false;

        public static readonly BindableProperty m_IsSelected = BindableProperty.Create("IsSelected", typeof(bool), typeof(CUserWordsUnit), false);
        [JsonProperty(PropertyName = "IsSelected")]					//browsable
        public bool IsSelected
        {
            get { return (bool)GetValue(m_IsSelected); }
            set
            {
                SetValue(m_IsSelected, value);
                OnPropertyChanged("IsSelected");
            }
        }

        [JsonIgnore] // client calculates get always at runtime
        public int SelectedCardsCount
        {
            get
            {
                return GetCardsCount(true);
            }
            //browsable, not needed as always calculated at runtime
        }

        [JsonIgnore] // client calculates get always at runtime
        public int CardsCount
        {
            get
            {
                return GetCardsCount(false);
            }
            //browsable, not needed as always calculated at runtime
        }

        private int GetCardsCount(bool bSelected)
        {
            int nCount = 0;
            bool bHasChildset = false;

            try
            {
                for (int i = 0; i < m_Items.Count; i++)
                {
                    if (m_Items[i].GetType() == typeof(CUserWordsUnit))
                    {
                        bHasChildset = true;
                        if (bSelected)
                        {
                            if (m_Items[i].IsSelected)
                                nCount += m_Items[i].SelectedCardsCount;
                        }
                        else
                            nCount += m_Items[i].CardsCount;
                    }
                }
                if (!bHasChildset)
                    nCount += m_Items.Count;
            }
            catch (Exception exc)
            {
                App.HandleError(exc);
            }
            return nCount;
        }




        [JsonIgnore] // client calculates; set always at runtime
        public bool IsFirst
        {
            get;
            set;
        } //not needed to be browsable, is set at runtime

        [JsonIgnore] // client calculates; set always at runtime
        public bool IsLast
        {
            get;
            set;
        } //not needed to be browsable






        [JsonIgnore]							//browsable
        public List<CUserWordsUnit> Items
        {
            get
            {
                return m_Items;
            }
            set
            {
                OnPropertyChanged("Items");
            }
        }
        private List<CUserWordsUnit> m_Items;

        public static readonly BindableProperty m_IsExpanded = BindableProperty.Create("IsExpanded", typeof(bool), typeof(CUserWordsUnit), true);
        [JsonProperty(PropertyName = "IsExpanded")]							//browsable
        public bool IsExpanded
        {
            get { return (bool)GetValue(m_IsExpanded); }
            set
            {
                SetValue(m_IsExpanded, value);
                OnPropertyChanged("IsExpanded");
            }
        }

        public static readonly BindableProperty m_IsFake = BindableProperty.Create("IsFake", typeof(bool), typeof(CUserWordsUnit), false);
        [JsonProperty(PropertyName = "IsFake")]							// browsable
        public bool IsFake
        {
            get { return (bool)GetValue(m_IsFake); }
            set
            {
                SetValue(m_IsFake, value);
                OnPropertyChanged("IsFake");
            }
        }

        public static readonly BindableProperty DoUpdateProperty =
                BindableProperty.Create("DoUpdate", typeof(bool), typeof(CUserWordsUnit), default(bool));
        public bool DoUpdate
        {
            get { return (bool)GetValue(DoUpdateProperty); }
            set { SetValue(DoUpdateProperty, value); OnPropertyChanged("DoUpdate"); }
        }
        #endregion


        #region methods
        public CUserWordsUnit GetItemByID(String sID)
        {
            return Items.FirstOrDefault(x => x.ID == sID);
        }
        #endregion

        private List<CProductItemsListObj> m_ItemsAll;

        List<CProductDatapoolItem> aDP;
    }
}
