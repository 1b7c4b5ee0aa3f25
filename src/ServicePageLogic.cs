using System;
using System.IO;
#if __ANDROID__
using Android.Content;
using VTA.Droid;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Android.OS;
#endif

using System.ComponentModel;
using System.IO.Compression;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Media.Abstractions;
using Plugin.Media;
using Xamarin.Essentials;

namespace VTA
{
    /// <summary>
    /// Summary description for CVTA_ServicePageLogic
    /// </summary>
    public class CVTA_ServicePageLogic : BindableObject, INotifyPropertyChanged
    {
        #region Data Structures and Types

        #endregion

        #region Statics and Constants

        #endregion

        #region Constructors and Destructor

        public CVTA_ServicePageLogic()
        {
            try
            {
#if __ANDROID__
                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.R)
                {
                    CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                }
                else
                {
                    CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                }
#endif
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        ~CVTA_ServicePageLogic()
        {
            try
            {
                m_aStream = null;
            }
            catch
            {
            }
        }

        #endregion

        #region PublicMethods

        #region Save/ Load UserData

        public async Task DoSaveUserData()
        {
            try
            {
                CZipReader aZipFile = new CZipReader();
                Stream aStream = null;
                string sDirName = "";
                m_sTempName = "saveuserdata.zip";

                // delete the file if already exists
                App.DPFF.DeleteIsolatedStorageFile(m_sTempName);
                if (aZipFile.OpenPermanentZipFile(m_sTempName, ZipArchiveMode.Create))
				{
                    string[] sIsoDirs = App.DPFF.GetIsolatedStorageDirs("");
                    if (sIsoDirs != null)
					{
                        for (int nDir = 0; nDir < sIsoDirs.Length; nDir++)
						{
                            sDirName = Path.GetFileName(sIsoDirs[nDir]);
                            string[] sIsoFiles = App.DPFF.GetIsolatedStorageFiles(sDirName + "/userdata");
                            if (sIsoFiles != null && sIsoFiles.Length > 0)
							{
                                for (int nFile = 0; nFile < sIsoFiles.Length; nFile++)
								{
                                    string sEntryName = Path.Combine(sDirName, "userdata", Path.GetFileName(sIsoFiles[nFile]));
                                    aStream = App.DPFF.ReadIsolatedStorageStream(sEntryName);
                                    aZipFile.WriteStreamToZip1(sEntryName, aStream);
                                    aStream.Dispose();
                                    aStream = null;
                                }
                            }
                        }
                        
                        aZipFile.Close();
                        aZipFile = null;
                        sIsoDirs = null;

                        aStream = App.DPFF.ReadIsolatedStorageStream(m_sTempName);
                        byte[] aBytes = new Byte[aStream.Length];
                        aStream.Read(aBytes, 0, aBytes.Length);
                        aStream.Dispose();
                        string s64Data = Convert.ToBase64String(aBytes);
                        MemoryStream aMS = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s64Data));
                        aStream = App.DPFF.EncryptDecrypt(true, aMS);
                        aMS.Dispose();
                        aMS = null;

                        string sPath = App.DPFF.GetExportPath();

                        WriteMode = 1;
                        m_sFile = String.Format("cv_vta_userdata_{0}_{1}_{2}.vta", DateTime.Today.Date.Year.ToString(), DateTime.Today.Date.Month.ToString(), DateTime.Today.Date.Day.ToString());
                        WriteMode = 1;
                        ShowFileChooser(true);
                        return;
                    }
                }
                
                aZipFile = null;
                if (aStream != null) aStream.Dispose();
                aStream = null;

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
                App.ShowMessage(App.GetResString("VTA_ServicePage_SaveUserData_Failed"));
            }
        }

        private void HandleLoadData_MsgBoxCallback(MyMsgBoxResults aResult)
        {
            try
            {

                if (aResult == MyMsgBoxResults.Yes)
                {
                    string sZipName = m_nLoadMode == 1 ? "loaduserdata.zip" : "loadownvocab.zip";
                    
                    if (m_aStream != null)
                    {
                        m_aStream.Position = 0;
                        Stream aZipData = App.DPFF.EncryptDecrypt(false, m_aStream);
                        aZipData.Position = 0;

                        App.DPFF.WriteIsolatedStorageStream(sZipName, aZipData);

                        m_aStream = new MemoryStream(Convert.FromBase64String(App.DPFF.ReadIsolatedStorageFile(sZipName)));
                        App.DPFF.WriteIsolatedStorageStream(sZipName, m_aStream);
                        m_aStream = null;
                        aZipData = null;

                        CZipReader.ExtractArchiveToTargetDir(sZipName, "");

                        if (App.DataProvider.PackageLoaded)
                        {
                            App.DataProvider.UnloadProduct();
                        }

                        if (m_nLoadMode == 2)
						{
                            string sDirName = "";
                            string sFileName = "";
                            string[] sIsoDirs = App.DPFF.GetIsolatedStorageDirs("");
                            if (sIsoDirs != null)
							{
                                for (int nDir = 0; nDir < sIsoDirs.Length; nDir++)
                                {
                                    sDirName = Path.GetFileName(sIsoDirs[nDir]);
                                    string[] sIsoFiles = App.DPFF.GetIsolatedStorageFiles(sDirName + "/productdata");
                                    if (sIsoFiles != null && sIsoFiles.Length > 0)
                                    {
                                        for (int nFile = 0; nFile < sIsoFiles.Length; nFile++)
                                        {
                                            sFileName = Path.GetFileName(sIsoFiles[nFile]);
                                            string sEntryName = Path.Combine(sDirName, "productdata", sFileName);

                                            CZipReader aZipReader = new CZipReader();
                                            if (aZipReader.OpenPermanentZipFile(sEntryName, ZipArchiveMode.Read))
                                            {
                                                Stream aPackageMetaStream = aZipReader.ReadStreamFromZip("package.meta");

                                                if (aPackageMetaStream != null)
												{
                                                    CPackageMeta aPackageMeta = new CPackageMeta();
                                                    aPackageMeta.ReadStream(aPackageMetaStream);
                                                    if (aPackageMeta.bWasEncrypted && aPackageMeta.PackageMetaData.sProductVersion == "0.7")
                                                    {
                                                        App.DataProvider.InstalledProducts.AddProduct(aPackageMeta.PackageMetaData, sFileName);

                                                        aPackageMeta = null;
                                                        aZipReader.Close();
                                                        aZipReader = null;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                App.DataProvider.InstalledProducts.WriteFile("packages.json");
                            }
						}

          
                        if (m_nLoadMode == 1)
                        {
                            App.ShowMessage(App.GetResString("VTA_ServicePage_LoadUserData_Success"));
                        }
                        else
                        {
                            App.ShowMessage(App.GetResString("VTA_ServicePage_LoadMyWords_Success"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public async Task DoLoadData(string sFile = "", ListView aLV = null, VTA_UserControl.InfoBoxControl aIBC = null)
        {
            try
            {
                string sPath = App.DPFF.GetExportPath();

                byte[] aContent = null;
                Boolean bLoaded = false;

                if (sFile == "")
				{
                    ShowFileChooser(false);
                }
                else
				{
                    FileStream aFileStream = File.OpenRead(Path.Combine(sPath, sFile));
                    if (aFileStream != null)
                    {
                        aContent = new byte[aFileStream.Length];
                        aFileStream.Read(aContent, 0, aContent.Length);
                        aFileStream.Close();
                        bLoaded = true;
                    }

                    if (bLoaded)
                    {

                        m_aStream = new MemoryStream(aContent);

                        m_aStream.Position = 0;

                        // check encryption
                        if (App.DPFF.IsEncrypted(m_aStream))
                        {
                            if (m_nLoadMode == 1)
                            {
                                App.ShowMessage(App.GetResString("VTA_ServicePage_MsgBox_LoadUserData_Text"),
                                            App.GetResString("VTA_ServicePage_MsgBox_LoadUserData_Caption"),
                                            MyMsgBoxButtons.YesNo, HandleLoadData_MsgBoxCallback);
                            }
                            else
                            {
                                App.ShowMessage(App.GetResString("VTA_ServicePage_MsgBox_LoadMyWords_Text"),
                                         App.GetResString("VTA_ServicePage_MsgBox_LoadMyWords_Caption"),
                                         MyMsgBoxButtons.YesNo, HandleLoadData_MsgBoxCallback);
                            }
                        }
                    }
				}
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        public async Task DoSaveOwnVocabulary()
        {
            try
            {
                CZipReader aZipFile = new CZipReader();
                Stream aStream = null;
                string sDirName = "";
                string sFileName = "";
                m_sTempName = "saveownvocab.zip";

                // delete the file if already exists
                App.DPFF.DeleteIsolatedStorageFile(m_sTempName);
                if (aZipFile.OpenPermanentZipFile(m_sTempName, ZipArchiveMode.Create))
                {
                    string[] sIsoDirs = App.DPFF.GetIsolatedStorageDirs("");
                    if (sIsoDirs != null)
                    {
                        for (int nDir = 0; nDir < sIsoDirs.Length; nDir++)
                        {
                            sDirName = Path.GetFileName(sIsoDirs[nDir]);
                            string[] sIsoFiles = App.DPFF.GetIsolatedStorageFiles(sDirName + "/productdata");
                            if (sIsoFiles != null && sIsoFiles.Length > 0)
                            {
                                for (int nFile = 0; nFile < sIsoFiles.Length; nFile++)
                                {
                                    sFileName = Path.GetFileName(sIsoFiles[nFile]);
                                    string sEntryName = Path.Combine(sDirName, "productdata", sFileName);

                                    CZipReader aZipReader = new CZipReader();
                                    if (aZipReader.OpenPermanentZipFile(sEntryName, ZipArchiveMode.Read))
                                    {
                                        Stream aPackageMetaStream = aZipReader.ReadStreamFromZip("package.meta");

                                        if (aPackageMetaStream != null)
                                        {
                                            CPackageMeta aPackageMeta = new CPackageMeta();
                                            aPackageMeta.ReadStream(aPackageMetaStream);
                                            if (aPackageMeta.bWasEncrypted && aPackageMeta.PackageMetaData.sProductVersion == "0.7")
                                            {
                                                aPackageMeta = null;
                                                aZipReader.Close();
                                                aZipReader = null;

                                                aStream = App.DPFF.ReadIsolatedStorageStream(sEntryName);
                                                aZipFile.WriteStreamToZip1(sEntryName, aStream);
                                                aStream.Dispose();
                                                aStream = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        aZipFile.Close();
                        aZipFile = null;
                        sIsoDirs = null;

                        aStream = App.DPFF.ReadIsolatedStorageStream(m_sTempName);
                        byte[] aBytes = new Byte[aStream.Length];
                        aStream.Read(aBytes, 0, aBytes.Length);
                        aStream.Dispose();
                        string s64Data = Convert.ToBase64String(aBytes);
                        MemoryStream aMS = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s64Data));
                        aStream = App.DPFF.EncryptDecrypt(true, aMS);
                        aMS.Dispose();
                        aMS = null;

                        string sPath = App.DPFF.GetExportPath();

                        m_sFile = String.Format("cv_vta_mywords_{0}_{1}_{2}.vta", DateTime.Today.Date.Year.ToString(), DateTime.Today.Date.Month.ToString(), DateTime.Today.Date.Day.ToString());

                        WriteMode = 2;
                        WriteMode = 2;
                        ShowFileChooser(true);
                        return;
                    }
                }

                aZipFile = null;
                if (aStream != null) aStream.Dispose();
                aStream = null;

            }
            catch (Exception ex)
            {
                App.HandleError(ex);
                App.ShowMessage(App.GetResString("VTA_ServicePage_SaveUserData_Failed"));
            }
        }
        #region ShowFileChooser for Android

        private void ShowFileChooser(bool bSave)
        {
            try
            {
#if __ANDROID__
                var intent = new Intent(bSave ? Intent.ActionCreateDocument : Intent.ActionOpenDocument);
                intent.SetType("*/*");
                intent.AddCategory(Intent.CategoryOpenable);

                if (bSave)
                {
                    intent.PutExtra(Intent.ExtraTitle, m_sFile);
                }
                (CrossCurrentActivity.Current.Activity as MainActivity).OnActivityResultHandler += OnActivityResultHandler;
                CrossCurrentActivity.Current.Activity.StartActivityForResult(
                        Intent.CreateChooser(intent, "Dateiname zum Speichern..."), bSave ? WRITE_REQUEST_CODE : READ_REQUEST_CODE);
#endif
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
                if (bSave)
                {
                    App.ShowMessage(App.GetResString("VTA_ServicePage_SaveUserData_Failed"), null, false);
                }
            }
        }

        public void OnActivityResultHandler(string sPath, int nRequestCode)
        {
            try
            {
#if __ANDROID__
                (CrossCurrentActivity.Current.Activity as MainActivity).OnActivityResultHandler -= OnActivityResultHandler;
#endif
                if (sPath != null)
                {
                    if (nRequestCode == WRITE_REQUEST_CODE)
                    {
                        Stream aStream = App.DPFF.ReadIsolatedStorageStream(m_sTempName);
                        byte[] aBytes = new Byte[aStream.Length];
                        aStream.Read(aBytes, 0, aBytes.Length);
                        aStream.Dispose();
                        string s64Data = Convert.ToBase64String(aBytes);
                        MemoryStream aMS = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s64Data));
                        aStream = App.DPFF.EncryptDecrypt(true, aMS);
                        aMS.Dispose();
                        aMS = null;

                        m_sFile = Path.GetFileName(sPath);
                        FileStream aFileStream = File.Create(sPath);
                        if (aFileStream != null)
                        {
                            aStream.Position = 0;
                            aBytes = new byte[aStream.Length];
                            aStream.Read(aBytes, 0, (int)aStream.Length);
                            aFileStream.Write(aBytes, 0, aBytes.Length);
                            aFileStream.Close();
                            aStream.Dispose();
                            App.DPFF.DeleteIsolatedStorageFile(m_sTempName);
                            if (WriteMode == 1)
                            {
                                App.ShowMessage(App.GetResString("VTA_ServicePage_SaveUserData_Success"));
                            }
                            else if (WriteMode == 2)
                            {
                                App.ShowMessage(App.GetResString("VTA_ServicePage_SaveMyWords_Success"));
                            }
                        }
                    }
                    else if (nRequestCode == READ_REQUEST_CODE)
                    {
                        DoLoadData(sPath);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
                if (nRequestCode == WRITE_REQUEST_CODE)
                {
                    App.ShowMessage(App.GetResString("VTA_ServicePage_SaveUserData_Failed"), null, false);
                }
            }
        }

        #endregion

        #endregion

        #endregion

        #region PublicProperties

        private MemoryStream m_aStream;
        private int m_nLoadMode;
        private int m_nWriteMode;

        public int LoadMode
        {
            get
            {
                return m_nLoadMode;
            }
            set
            {
                m_nLoadMode = value;
            }
        }

        public int WriteMode
        {
            get
            {
                return m_nWriteMode;
            }
            set
            {
                m_nWriteMode = value;
            }
        }

        #endregion

        #region PrivateMethods



        #endregion

        #region PrivateProperties

        private string m_sTempName = "";
        private string m_sFile = "";
        private int READ_REQUEST_CODE = 42;
        private int WRITE_REQUEST_CODE = 43;

        #endregion
    }
}
