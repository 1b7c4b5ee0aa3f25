// Stand-in for Mono.Android (Java.Lang, Java.IO): the Java base object and files, as VTA calls them.
namespace Java.Lang
{
    /// <summary>Java base object. VTA fills Dictionary&lt;string, Java.Lang.Object&gt; with strings (AppsFlyer event values).</summary>
    public class Object
    {
        private readonly object m_Value;

        public Object()
        {
        }

        private Object(object value)
        {
            m_Value = value;
        }

        public static implicit operator Object(string value)
        {
            return value == null ? null : new Object(value);
        }

        public override string ToString()
        {
            return m_Value != null ? m_Value.ToString() : base.ToString();
        }
    }
}

namespace Java.IO
{
    /// <summary>A path on the device's file system.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public override string ToString()
        {
            return Path;
        }
    }
}
