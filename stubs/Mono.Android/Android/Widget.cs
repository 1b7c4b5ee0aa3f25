// Stand-in for Mono.Android (Android.Widget): the native ListView the cell renderers adjust and the TextView
// of the label renderer.
using Android.Content;
using Android.Views;

namespace Android.Widget
{
    public class ListView : ViewGroup
    {
        public ListView(Context context) : base(context)
        {
        }

        public int Selector { get; private set; }

        public Android.Graphics.Color CacheColorHint { get; set; }

        /// <summary>Sets the drawable (a resource id) drawn behind the selected item.</summary>
        public void SetSelector(int resID)
        {
            Selector = resID;
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }
    }
}
