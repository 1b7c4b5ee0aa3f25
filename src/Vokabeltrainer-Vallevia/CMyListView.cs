/*
 * Extends the Xamarin.Forms ListView so the first visible row of each list ID is stored in
 * App.ListPosData and can be restored by scrolling. Callers report positions through
 * InvokeGetFirstVisibleIndex and InvokeScrollPosChanged, and DoScrollTo scrolls by setting the
 * bindable MyNewFirstVisibleItem. Rows can be UniversalListObj objects holding several columns.
 * The column count before and after an ItemsSource change is tracked so that the saved index can
 * be rescaled when the orientation changes. Constructors and the finalizer report the list's
 * creation and destruction to App.DoHandleAppObjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace VTA
{
    /// <summary>
    /// One list row made of several objects; the item count of the first row in a
    /// List&lt;UniversalListObj&gt; is taken as the list's column count.
    /// </summary>
    public class UniversalListObj
    {
        private List<object> m_List;

        public List<object> List
        {
            get { return m_List; }
        }

        public UniversalListObj()
        {
            m_List = new List<object>();
        }

        /// <summary>
        /// The finalizer empties and drops the inner list, after which List returns null.
        /// </summary>
        ~UniversalListObj()
        {
            m_List.Clear();
            m_List = null;
        }

        public void AddObject(object aObj)
        {
            m_List.Add(aObj);
        }

        public void Clear()
        {
            m_List.Clear();
        }
    }

    public class CMyListView : ListView
    {
        #region New Scroll

        /// <summary>
        /// The default -1 is also the value DoScrollTo resets to before setting a target, so asking
        /// for the same target again still counts as a change.
        /// </summary>
        public static readonly BindableProperty MyNewFirstVisibleItemProperty = BindableProperty.Create("MyNewFirstVisibleItem", typeof(int),
                                                                                                           typeof(CMyListView), -1, BindingMode.TwoWay);

        public static readonly BindableProperty MyNewScrollOffsetXProperty = BindableProperty.Create("NewScrollOffsetX", typeof(double),
                                                                                     typeof(CMyListView), 0.0, BindingMode.TwoWay);

        public static readonly BindableProperty MyNewScrollOffsetYProperty = BindableProperty.Create("NewScrollOffsetY", typeof(double),
                                                                             typeof(CMyListView), 0.0, BindingMode.TwoWay);

        public int MyNewFirstVisibleItem
        {
            get { return (int)GetValue(MyNewFirstVisibleItemProperty); }
            set { SetValue(MyNewFirstVisibleItemProperty, value); }
        }

        public double MyNewScrollOffsetX
        {
            get { return (double)GetValue(MyNewScrollOffsetXProperty); }
            set { SetValue(MyNewScrollOffsetXProperty, value); }
        }

        public double MyNewScrollOffsetY
        {
            get { return (double)GetValue(MyNewScrollOffsetYProperty); }
            set { SetValue(MyNewScrollOffsetYProperty, value); }
        }
        #endregion

        #region Properties
        public static readonly BindableProperty MyTagProperty = BindableProperty.Create("MyTag", typeof(object),
                                                                 typeof(CMyListView), default(object), BindingMode.TwoWay);

        public event GetFirstVisibleIndex GetFirstVisibleIndex;
        public event ScrollPosChanged ScrollPosChanged;
        public event ItemsSourceChanged ItemsSourceChanged;
        public event UpdateDone UpdateDone;

        public object MyTag
        {
            get { return GetValue(MyTagProperty); }
            set { SetValue(MyTagProperty, value); }
        }

        public static readonly BindableProperty DoLayoutProperty = BindableProperty.Create("DoLayout", typeof(bool),
                                                                 typeof(CMyListView), default(bool), BindingMode.TwoWay);
        public bool DoLayout
        {
            get { return (bool)GetValue(DoLayoutProperty); }
            set { SetValue(DoLayoutProperty, value); }
        }

        public static readonly BindableProperty IDProperty = BindableProperty.Create("ID", typeof(string),
                                                                 typeof(CMyListView), default(string), BindingMode.TwoWay);

        public string ID
        {
            get { return (string)GetValue(IDProperty); }
            set { SetValue(IDProperty, value); }
        }
        #endregion

        public bool ModifiedClipBounds = false;

        /// <summary>
        /// Column counts before and after the last ItemsSource change; OnOrientationChanged scales
        /// the saved index by their ratio.
        /// </summary>
        private int m_nOldColCount = 0;
        private int m_nColCount = 0;
        /// <summary>
        /// Both constructors use RecycleElement unless told otherwise, and each reports a new list
        /// to App.DoHandleAppObjects with true; the finalizer reports false.
        /// </summary>
        public CMyListView() : base(ListViewCachingStrategy.RecycleElement)
        {
            App.DoHandleAppObjects(App.AppObjects.LV, true);
        }

        public CMyListView(ListViewCachingStrategy aValue = ListViewCachingStrategy.RecycleElement) : base(aValue)
        {
            App.DoHandleAppObjects(App.AppObjects.LV, true);
        }

        ~CMyListView()
        {
            App.DebugOut(this, "Destruction..." + ID);
            CleanUp();
            GC.Collect();
            App.DoHandleAppObjects(App.AppObjects.LV, false);
        }

        /// <summary>
        /// Handler removal is queued with BeginInvokeOnMainThread, so it runs after CleanUp
        /// returns, including when called from the finalizer; exceptions in either part are
        /// swallowed.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                UnapplyBindings();
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (GetFirstVisibleIndex != null)
                        {
                            foreach (var aOld in GetFirstVisibleIndex.GetInvocationList())
                            {
                                GetFirstVisibleIndex -= (GetFirstVisibleIndex)aOld;
                            }
                            GetFirstVisibleIndex = null;
                        }
                        if (ScrollPosChanged != null)
                        {
                            foreach (var aOld in ScrollPosChanged.GetInvocationList())
                            {
                                ScrollPosChanged -= (ScrollPosChanged)aOld;
                            }
                            ScrollPosChanged = null;
                        }
                        if (ItemsSourceChanged != null)
                        {
                            foreach (var aOld in ItemsSourceChanged.GetInvocationList())
                            {
                                ItemsSourceChanged -= (ItemsSourceChanged)aOld;
                            }
                            ItemsSourceChanged = null;
                        }
                        if (UpdateDone != null)
                        {
                            foreach (var aOld in UpdateDone.GetInvocationList())
                            {
                                UpdateDone -= (UpdateDone)aOld;
                            }
                            UpdateDone = null;
                        }
                    }
                    catch { }
                });
            }
            catch
            {
            }
        }

        protected override void OnPropertyChanging(string propertyName = null)
        {
            // Before the new source is set, record the old column count: the first row's item
            // count for an exact List<UniversalListObj>, otherwise 1. An empty list of rows keeps
            // the previous value.
            if (propertyName == nameof(this.ItemsSource) && this.ItemsSource != null)
            {
                if (ItemsSource.GetType() == typeof(List<UniversalListObj>))
                {
                    List<UniversalListObj> aTemp = this.ItemsSource as List<UniversalListObj>;
                    if (aTemp.Count > 0)
                    {
                        m_nOldColCount = aTemp[0].List.Count;
                    }
                }
                else
                {
                    m_nOldColCount = 1;
                }
            }
            base.OnPropertyChanging(propertyName);
        }
        protected override void OnPropertyChanged(string propertyName = null)
        {
            if (propertyName == nameof(this.ItemsSource) && this.ItemsSource != null)
            {
                // Same rule for the new source, but ItemsSourceChanged fires only for an exact
                // List<UniversalListObj> type, not for other lists or derived list types.
                if (ItemsSource.GetType() == typeof(List<UniversalListObj>))
                {
                    List<UniversalListObj> aTemp = this.ItemsSource as List<UniversalListObj>;
                    if (aTemp.Count > 0)
                    {
                        m_nColCount = aTemp[0].List.Count;
                    }
                    ItemsSourceChanged?.Invoke(this);
                }
                else
                {
                    m_nColCount = 1;
                }
            }
            base.OnPropertyChanged(propertyName);
        }


        /// <summary>
        /// Only a non-negative index with a non-empty ID is stored in App.ListPosData; the event
        /// still fires for -1 or when there is no ID. Exceptions from handlers go to
        /// App.HandleError.
        /// </summary>
        public void InvokeGetFirstVisibleIndex(int nIdx)
        {
            try
            {
                if (nIdx > (-1) && !String.IsNullOrEmpty(ID))
                {
                    App.ListPosData.SetLastIndex(ID, nIdx);
                }
                GetFirstVisibleIndex?.Invoke(this, nIdx);
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Only forwards the offsets; unlike the index, they are not stored.
        /// </summary>
        public void InvokeScrollPosChanged(double nX, double nY)
        {
            try
            {
                ScrollPosChanged?.Invoke(this, nX, nY);
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }

        /// <summary>
        /// Scrolls back to the index last stored for this ID.
        /// </summary>
        public void DoScrollTo()
        {
            DoScrollTo(App.ListPosData.GetLastIndex(ID));
        }

        /// <summary>
        /// async void, so callers cannot await it. The 500 ms delay runs first, then the position
        /// is checked against the item count, and negative or out-of-range positions are ignored.
        /// </summary>
        public async void DoScrollTo(int nPos)
        {
            try
            {
                if (this.ItemsSource != null)
                {
                    await Task.Delay(500);
                    // Count() enumerates the whole source on each call.
                    IEnumerable<object> aIEnumerable = this.ItemsSource.Cast<object>();
                    if (nPos > (-1) && aIEnumerable != null && aIEnumerable.Count() > nPos)
                    {
                        // Setting -1 first makes the bindable property change even when nPos
                        // equals the current value, so listeners see a new scroll request each
                        // time.
                        MyNewFirstVisibleItem = -1;
                        MyNewFirstVisibleItem = nPos;
                    }
                }
            }
            catch (Exception) { } //just in case
        }

        public int GetLastScrollPos()
        {
            return App.ListPosData.GetLastIndex(ID);
        }

        /// <summary>
        /// Skipped while the new column count is 0, which also avoids dividing by zero.
        /// </summary>
        public void OnOrientationChanged()
        {
            try
            {
                if (m_nColCount > 0)
                {
                    int aPos = App.ListPosData.GetLastIndex(ID);
                    // Integer rescaling of the saved row index. With saved index 10, one column
                    // before and two now, 10*1/2 = 5; with 3 columns before and 2 now, index 7
                    // gives 7*3/2 = 10 after truncation. Both orientations give the same result.
                    aPos = App.Orientation == Orientation.DeviceOrientations.Portrait ? (aPos * m_nOldColCount) / m_nColCount : (aPos * m_nOldColCount) / m_nColCount;

                    DoScrollTo(aPos);
                }
            }
            catch (Exception e)
            {
                App.HandleError(e);
            }
        }
    }
}
