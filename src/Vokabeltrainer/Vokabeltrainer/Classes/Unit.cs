/*
 * CUnit is a bindable node in a tree of units whose Items hold either nested CUnit children or
 * card entries, and it is serialized to JSON with the ID, parent link and state flags. Its caption
 * is built on demand from the shared data pool list aDP, indexed by Display. Card counts walk the
 * tree recursively, choosing the rule by the data provider's IsVBTA flag. The card navigation
 * methods all read one flattened list of cards, m_ItemsAll, which the first call builds from
 * Items; later changes to Items do not reach that list, so Items must be complete before any
 * navigation call.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using SQLite;
using Xamarin.Forms;

namespace VTA
{
    [Serializable()]
    public class CUnit : BindableObject, INotifyPropertyChanged
    {
        [JsonIgnore()]
        public object Cell { get; set; }

        [JsonProperty("ID")]
        public int ID { get { return m_nID; } set { m_nID = value; OnPropertyChanged("ID"); } }

        [JsonProperty("ParentID")]
        public int ParentID { get { return m_nParentID; } set { m_nParentID = value; } }
                
        [JsonIgnore()]
        public int Display { get { return m_nDisplay; } set { m_nDisplay = value; OnPropertyChanged("Display"); } }

        [JsonIgnore()]
        public FormattedString Caption
        {
            get
            {
                // The caption is converted from the pool entry's HTML text only once and then
                // cached, so a later change to Display does not rebuild it. With Display = 3, the
                // text of aDP[3] is converted, and aDP must hold at least four entries.
                if (m_Caption == null && m_nDisplay > -1)
                {
                    m_Caption = CHtml2XamlConverter.Convert2Xaml(aDP[m_nDisplay].sText, null);
                }

                return m_Caption;
            }
        }

        [JsonProperty("CaptionPlain")]
        public String CaptionPlain
        {
            // CaptionPlain is the display text to use in each case

            get
            {
                // When a pool index is set, the plain text is taken from the formatted caption,
                // and any value stored through the setter is ignored. Otherwise the stored
                // bindable value is returned, which defaults to an empty string.
                if (m_nDisplay > -1)
                {
                    return Caption.ToString();
                }

                return (string)GetValue(m_CaptionPlain);
            }

            set { SetValue(m_CaptionPlain, value); }
        }

        [JsonIgnore()]
        public string SortKey { get { return (string)GetValue(m_SortKey); } set { SetValue(m_SortKey, value); } }

        [JsonProperty("IsRoot")]
        public bool IsRoot { get { return m_IsRoot; } set { m_IsRoot = value; } }                

        [JsonProperty("Dispatcher")]
        public object Dispatcher { get { return m_Dispatcher; } set { m_Dispatcher = value; } }

        [JsonProperty("IsSelected")]
        public bool IsSelected { get { return (bool)GetValue(m_IsSelected); } set { SetValue(m_IsSelected, value);  OnPropertyChanged("IsSelected"); } }

        [JsonIgnore()]
        public int SelectedCardsCount { get { return GetCardsCount(true); } }

        [JsonIgnore()]
        public int CardsCount { get { return GetCardsCount(false); } }
        /// <summary>
        /// Errors are passed to App.HandleError, and the count gathered before the failure is
        /// returned.
        /// </summary>
        private int GetCardsCount(bool bSelected)
        {
            int nCount = 0;
            bool doesContainUnit = false;
            try
            {
                // In this branch the count is recursive. If any child is a unit, only the unit
                // children are summed and other items are skipped. If no child is a unit, every
                // item counts as one card, whether or not it is selected.
                if (App.DataProvider.IsVBTA == false)
                {
                    //if it contains units, theird count is called at the end of the loop, and nCount contains the value
                    for (int i = 0; i < m_Items.Count; i++)
                    {
                        // This is an exact type match, so an item of a type derived from CUnit
                        // counts as a plain item.
                        if (m_Items[i].GetType() == typeof(CUnit))
                        {
                            doesContainUnit = true;
                            // For example, a unit with child units of 4 and 3 cards, where only
                            // the first child is selected, has SelectedCardsCount 4 and CardsCount
                            // 7.
                            if (bSelected)
                                {
                                    if (((CUnit)m_Items[i]).IsSelected)
                                    {
                                      nCount += ((CUnit)m_Items[i]).SelectedCardsCount;
                                    }
                                } else
                                {
                                    nCount += ((CUnit)m_Items[i]).CardsCount;
                                }
                        }
                        
                    }
                    if (doesContainUnit == false)
                    {
                        nCount += m_Items.Count;
                    }
                }
                else
                {
                    //doesn't contain units
                    if (bSelected)
                    {
                        // Every item is cast to CUnit here. An item of any other type throws,
                        // which sends control to the catch block and returns 0.
                        nCount += m_Items.Where(x => ((CUnit)x).IsSelected).Count();
                    }
                    else
                    {
                        nCount += m_Items.Count;
                    }
                }

            } catch (Exception e)
            {
                App.HandleError(e);
            }

            return nCount;
        }

        [JsonIgnore()]
        public bool IsFirst { get; set; }

        [JsonIgnore()]
        public bool IsLast { get; set; }

        [JsonIgnore()]
        public List<object> Items { get { return m_Items; } set { m_Items = value; OnPropertyChanged("Items"); } }

        [JsonProperty("IsExpanded")]
        public bool IsExpanded { get { return (bool)GetValue(m_IsExpanded); } set { SetValue(m_IsExpanded, value); OnPropertyChanged("IsExpanded"); } }

        [JsonProperty("IsFake")]
        public bool IsFake { get { return (bool)GetValue(m_IsFake); } set { SetValue(m_IsFake, value); OnPropertyChanged("IsFake"); } }

        private int m_nID = -1;
        private int m_nParentID = -1;
        private int m_nDisplay = -1;

        /// <summary>
        /// These static bindable properties store CaptionPlain, SortKey, IsSelected, IsExpanded and
        /// IsFake on the instance, with the defaults "", "", false, false and false.
        /// </summary>
        public readonly static BindableProperty m_CaptionPlain = BindableProperty.Create("CaptionPlain", typeof(string), typeof(CUnit), "");

        public readonly static BindableProperty m_SortKey = BindableProperty.Create("SortKey", typeof(string), typeof(CUnit), "");

        public readonly static BindableProperty m_IsSelected = BindableProperty.Create("IsSelected", typeof(bool), typeof(CUnit), false);

        public readonly static BindableProperty m_IsExpanded = BindableProperty.Create("IsExpanded", typeof(bool), typeof(CUnit), false);

        public readonly static BindableProperty m_IsFake = BindableProperty.Create("IsFake", typeof(bool), typeof(CUnit), false);

        /// <summary>
        /// The data pool comes from the application's data provider, so App.DataProvider must exist
        /// before a unit is created this way.
        /// </summary>
        public CUnit()
        {
            m_Items = new List<object>();

            if (aDP == null)
                aDP = App.DataProvider.DataPool;
        }

        /// <summary>
        /// This constructor uses the given pool in place of the application's pool, which lets
        /// Caption index into a separate list.
        /// </summary>
        public CUnit(List<CProductDatapoolItem> DP)
        {
            m_Items = new List<object>();
            aDP = DP;
        }

        /// <summary>
        /// The finalizer empties and drops both item lists. Any exception is passed to
        /// App.HandleError.
        /// </summary>
        ~CUnit()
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
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// The base implementation is not called, so these notifications go only to the
        /// PropertyChanged event declared in this class. Values written through SetValue also reach
        /// this method.
        /// </summary>
        protected override void OnPropertyChanged(string name)
        {
            try
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool m_IsRoot;

        private object m_Dispatcher;

        private FormattedString m_Caption;

        private List<object> m_Items;

        private List<CProductItemsListObj> m_ItemsAll;

        public bool DoUpdate { get { return (bool)GetValue(DoUpdateProperty); } set { SetValue(DoUpdateProperty, value); OnPropertyChanged("DoUpdate"); } }
        public static readonly BindableProperty DoUpdateProperty = BindableProperty.Create("DoUpdate", typeof(bool), typeof(CUnit), false);

        List<CProductDatapoolItem> aDP;

        /// <summary>
        /// The flattened list holds the children of each child unit, in order. With child units A
        /// (2 cards) and B (3 cards), it holds A's two cards and then B's three. Every item must be
        /// a CUnit whose own items are card objects. If a cast fails, the partly filled list stays
        /// cached because it is no longer null.
        /// </summary>
        private void CheckAllItemsList()
        {
            try
            {
                if (m_ItemsAll == null)
                {
                    m_ItemsAll = new List<CProductItemsListObj>();
                    for (int i = 0; i < Items.Count; i++)
                    {
                        for (int j = 0; j < ((CUnit)Items[i]).Items.Count; j++)
                        {
                            m_ItemsAll.Add((CProductItemsListObj)((CUnit)Items[i]).Items[j]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        public string GetNextCard(String sID, Boolean bLoop=true)
        {
            try
            {
                CheckAllItemsList();
                // Find returns null when no card has this ID, and IndexOf(null) then gives -1, so
                // the method returns null.
                Int32 nIdx = m_ItemsAll.IndexOf(m_ItemsAll.Find(x => x.sID == sID));
                if (nIdx > -1)
                {
                    // With 5 cards and the ID at index 4, the method returns the ID at index 0
                    // when bLoop is true and null when it is false.
                    if (nIdx < m_ItemsAll.Count - 1)
                    {
                        return m_ItemsAll[nIdx + 1].sID;
                    }
                    else
                    {
                        if (bLoop==true)
                        {
                            return m_ItemsAll[0].sID;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
            return null;
        }

        public string GetPrevCard(String sID)
        {
            try
            {
                CheckAllItemsList();
                Int32 nIdx = m_ItemsAll.IndexOf(m_ItemsAll.Find(x => x.sID == sID));
                if (nIdx > -1)
                {
                    // Moving back always wraps around: from index 0 it returns the last card's ID.
                    if (nIdx > 0)
                        return m_ItemsAll[nIdx - 1].sID;
                    else
                        return m_ItemsAll[m_ItemsAll.Count - 1].sID;
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
            return null;
        }

        public int GetCardIndex(String sID)
        {
            try
            {
                CheckAllItemsList();
                // The result is -1 when no card has this ID, and also after an error.
                return m_ItemsAll.IndexOf(m_ItemsAll.Find(x => x.sID == sID));
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }

            return -1;
        }

        public CProductItemsListObj GetCardFromIndex(int nIdx)
        {
            try
            {
                CheckAllItemsList();
                // An index outside 0 to Count-1 returns null rather than throwing.
                if (nIdx>=0 && nIdx< m_ItemsAll.Count)
                {
                    return m_ItemsAll[nIdx];
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
            
            return null;
        }

        public CProductItemsListObj GetCardFromID(String sID)
        {
            try
            {
                CheckAllItemsList();
                // The first card whose sID matches is returned, or null if none matches.
                return m_ItemsAll.Find(x => x.sID == sID);
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
            return null;
        }
    }
}
