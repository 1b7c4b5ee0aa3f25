// Stand-in for Mono.Android (Java.Interop, Java.Util, Javax.*): namespaces that src imports without using a type
// from them; each needs one type so that its `using` compiles.
namespace Java.Interop
{
    public static class JavaObjectExtensions
    {
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
    }
}

namespace Javax.Security.Auth
{
    public interface IDestroyable
    {
    }
}

namespace Javax.Xml.Parsers
{
    public abstract class DocumentBuilderFactory : Java.Lang.Object
    {
    }
}
