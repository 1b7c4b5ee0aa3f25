// Stand-in for AndroidX.DocumentFile (Xamarin.AndroidX.DocumentFile): a document that the app got as a content:// Uri,
// by its display name.
namespace AndroidX.DocumentFile.Provider
{
    public class DocumentFile : Java.Lang.Object
    {
        private readonly string m_sFile;

        private DocumentFile(string sFile)
        {
            m_sFile = sFile;
        }

        public static DocumentFile FromSingleUri(global::Android.Content.Context context, global::Android.Net.Uri singleUri)
        {
            return new DocumentFile(global::Android.Content.ContentResolver.GetDocumentFile(singleUri));
        }

        /// <summary>The display name: the chosen file's name.</summary>
        public string Name => System.IO.Path.GetFileName(m_sFile);
    }
}
