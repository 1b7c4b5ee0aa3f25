/*
 * Android renderer for CMyViewCellProductLinesList cells. Each call makes the parent ListView's
 * selector and cache colour hint transparent. The first call for a cell also hooks Appearing, so
 * SetData(0) runs whenever the cell comes on screen, before the default cell view is returned.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
 
[assembly: ExportRenderer(typeof(VTA.CMyViewCellProductLinesList), typeof(VTA.Droid.MyViewCellProductLinesListRenderer))]
namespace VTA.Droid
{
    public class MyViewCellProductLinesListRenderer : ViewCellRenderer
    {
		protected override Android.Views.View GetCellCore(Cell item, Android.Views.View convertView, ViewGroup parent, Context context)
        {
            try
            {
                // Unlike the once-per-cell steps below, this restyling of the list repeats on
                // every call.
                if (parent is Android.Widget.ListView)
                {
                    Android.Widget.ListView aParent = (Android.Widget.ListView)parent;
                    aParent.SetSelector(Android.Resource.Color.Transparent);
                    aParent.CacheColorHint = Color.Transparent.ToAndroid();
                }

                CMyViewCellProductLinesList anItem = (CMyViewCellProductLinesList)item;

                // Setting MyTag keeps Item_Appearing from being subscribed more than once for the
                // same cell.
                if (anItem.MyTag == null)
                {
                    anItem.MyTag = 1;
                    item.Appearing += Item_Appearing;
                }

                return base.GetCellCore(item, convertView, parent, context);
            }
            catch (Exception e)
            {
                // Errors are reported, and the method then returns null rather than a view.
                App.HandleError(e);
            }

            return null;
        }

        private void Item_Appearing(object sender, EventArgs e)
        {
            if (sender != null)
                ((CMyViewCellProductLinesList)sender).SetData(0);
        }
    }
}
