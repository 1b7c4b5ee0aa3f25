// Stand-in for Mono.Android's AndroidX bindings: namespaces/types that src imports (`using`, `using static`)
// without using anything from them; each needs one type so that its `using` compiles.
namespace AndroidX.AppCompat.Widget
{
    public class AppCompatTextView : global::Android.Widget.TextView
    {
        public AppCompatTextView(global::Android.Content.Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
    }
}

namespace AndroidX.RecyclerView.Widget
{
    /// <summary>Target of a `using static`; it has no members, so it brings no names into scope.</summary>
    public class RecyclerView : Java.Lang.Object
    {
    }
}
