// Stand-in for Vallevia's package download service (PackageDownloadService.svc): the app's AES key and IV (APP_KEY and
// APP_VECTOR in src/RES/Resources/Strings/AppResources.resx) and the decryption of the x-content header, which the app
// builds in CDownloadProvider.Download as Base64(AES-CBC-PKCS7(UTF-8 "nonce;VTApp;1.0;productId")) (CEncrypter).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace PackageServer
{
    internal sealed class AppKey
    {
        private readonly byte[] m_Key;
        private readonly byte[] m_Vector;

        public AppKey(string sResxFile)
        {
            XDocument aDoc = XDocument.Load(sResxFile);
            m_Key = Convert.FromBase64String(ReadValue(aDoc, "APP_KEY"));
            m_Vector = Convert.FromBase64String(ReadValue(aDoc, "APP_VECTOR"));
        }

        private static string ReadValue(XDocument aDoc, string sName)
        {
            XElement aData = aDoc.Root.Elements("data").FirstOrDefault(x => (string)x.Attribute("name") == sName);
            if (aData == null)
            {
                throw new InvalidDataException(sName + " is missing in the resx file");
            }
            return ((string)aData.Element("value") ?? "").Trim();
        }

        /// <summary>Base64 text -> plain UTF-8 text; null if it does not decrypt.</summary>
        public string Decrypt(string sBase64)
        {
            try
            {
                using (Aes aAes = Aes.Create())
                {
                    aAes.Key = m_Key;
                    aAes.IV = m_Vector;
                    byte[] aPlain = aAes.DecryptCbc(Convert.FromBase64String(sBase64.Trim()), m_Vector, PaddingMode.PKCS7);
                    return Encoding.UTF8.GetString(aPlain);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
