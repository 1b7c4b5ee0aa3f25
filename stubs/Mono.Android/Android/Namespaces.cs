// Stand-in for Mono.Android: namespaces that src imports without using a type from them (stray usings, and the
// alias `using Runtime = Android.Runtime;`); each needs one type so that its `using` compiles.
namespace Android.Gestures
{
    public class GestureStore : Java.Lang.Object
    {
    }
}

namespace Android.Media
{
    // Never add a type named Stream here: CDataProviderFileFuncs.cs imports Android.Media together with System.IO.
    public class AudioManager : Java.Lang.Object
    {
    }
}

namespace Android.Runtime
{
    /// <summary>Marks a parameter whose int values form an enum (as on OnRequestPermissionsResult's grantResults).</summary>
    [System.AttributeUsage(System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : System.Attribute
    {
    }
}

namespace Android.Webkit
{
    public class CookieManager : Java.Lang.Object
    {
    }
}
