/*
 * Android renderer for CMyViewCellContentSelectionList cells. The first time a cell is rendered,
 * it makes the host ListView's selector and cache colour hint transparent and subscribes to
 * Appearing, so the cell reloads its data through SetData whenever it appears.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
 
[assembly: ExportRenderer(typeof(VTA.CMyViewCellContentSelectionList), typeof(VTA.Droid.CMyViewCellContentSelectionListRenderer))]
namespace VTA.Droid
{
    public class CMyViewCellContentSelectionListRenderer : ViewCellRenderer
    {
		protected override Android.Views.View GetCellCore(Cell item, Android.Views.View convertView, ViewGroup parent, Context context)
        {
            try
            {
                CMyViewCellContentSelectionList anItem = (CMyViewCellContentSelectionList)item;

                // A non-null MyTag means this cell is already set up, so later calls for it skip
                // restyling and never attach Item_Appearing twice.
                if (anItem.MyTag == null)
                {
                    if (parent is Android.Widget.ListView)
                    {
                        ((Android.Widget.ListView)parent).SetSelector(Android.Resource.Color.Transparent);
                        ((Android.Widget.ListView)parent).CacheColorHint = Color.Transparent.ToAndroid();
                    }

                    anItem.MyTag = 1;
                    item.Appearing += Item_Appearing;
                }

                return base.GetCellCore(item, convertView, parent, context);
            }
            catch (Exception e)
            {
                // Any exception, including a failed cast of the cell, goes to App.HandleError, and
                // null is returned instead of a view.
                App.HandleError(e);
            }

            return null;
        }

        private void Item_Appearing(object sender, EventArgs e)
        {
            if (sender != null)
                ((CMyViewCellContentSelectionList)sender).SetData();
        }
    }
}
