/*
 * Converts word lists found under the isolated-storage "products" folder into encrypted-metadata
 * .pkg archives and registers each one in packages.json. Creating the class starts DoAction, which
 * runs the import only while the saved bOwnWordsImported flag is false and then stores the result
 * in that flag. Each folder is rebuilt as a zip holding its metadata, its content files and
 * matching pictures from the public Pictures folder, and its product image is copied beside the
 * package. The source folder is deleted only when every metadata file was read.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Plugin.CurrentActivity;
using Javax.Security.Auth;
using AndroidX.Fragment.App;
using Android.Runtime;
using static AndroidX.RecyclerView.Widget.RecyclerView;
using System.Xml.XPath;
using System.Data;
using Android.Views.InputMethods;
using static Android.Graphics.ColorSpace;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Newtonsoft.Json;
using Java.Util;
using Clipboard = Xamarin.Forms.Clipboard;
using Javax.Xml.Parsers;
using Android.Views;

namespace VTA
{
  public class VTA_UserWordsImportOld
  {
    public bool Ready { set; get; }
    private async System.Threading.Tasks.Task<bool> DoImportAndroid()
    {
      bool bRet = false;
      bool bAllRead = true;

      try
      {
        // Entries are full paths; only the last path segment is used to name the target storage
        // directory and package file.
        string[] aList = App.DPFF.GetIsolatedStorageDirs("products");

        if(aList != null)
        {
          for (int i = 0; i < aList.Length; i++)
          {
            string sDirName = System.IO.Path.GetFileName(aList[i]);
            // Clears the storage directory named after this product before the package is rebuilt
            // under that name; the source files are still read through the full path in aList[i].
            App.DPFF.DeleteIsolatedStorageDir(sDirName);

            string sZipData;
            Stream streamMeta = new MemoryStream(File.ReadAllBytes(System.IO.Path.Combine(aList[i], "package.meta")));
            streamMeta.Position = 0;

            if (streamMeta != null)
            {
              // The productdata folder must exist before the zip below is opened inside it.
              App.DPFF.CheckIsolatedStorageDir(sDirName + "\\productdata");

              CZipReader aZip = new CZipReader();
              // This path is also the one registered in packages.json, so the two must stay
              // identical.
              aZip.OpenPermanentZipFile(sDirName + "\\productdata\\" + sDirName + ".pkg", ZipArchiveMode.Create);

              CPackageMeta PackageMetaData = new CPackageMeta();
              if (PackageMetaData.ReadStream(streamMeta) == true)
              {
                // These values change only the copy of the metadata stored in the zip, not the
                // source package.meta.
                PackageMetaData.PackageMetaData.sIsVBTA = "-1";
                PackageMetaData.PackageMetaData.sProductVersion = "0.7";

                sZipData = JsonConvert.SerializeObject(PackageMetaData.PackageMetaData);

                MemoryStream aMemStream = new MemoryStream(Encoding.UTF8.GetBytes(sZipData));
                // Only the metadata is passed through EncryptDecrypt before it is stored; the
                // content files and pictures go into the zip as read.
                Stream aStreamPM = App.DPFF.EncryptDecrypt(true, aMemStream);

                await aZip.WriteStreamToZip("package.meta", aStreamPM);
                aMemStream.Dispose();
                aStreamPM.Dispose();
                aStreamPM = null;
                
                // Products[0] must exist; an empty product list throws here, and the catch then
                // ends the whole loop.
                string sContentFilename = System.IO.Path.Combine(aList[i], PackageMetaData.PackageMetaData.Products[0].sContentFile);
                aMemStream = new MemoryStream(File.ReadAllBytes(sContentFilename));
                aMemStream.Position = 0;
                await aZip.WriteStreamToZip(PackageMetaData.PackageMetaData.Products[0].sContentFile, aMemStream);
                // Rewinds after the copy into the zip so the parser reads the content from its
                // first byte.
                aMemStream.Position = 0;
                CXMLProductReader aProductData = new CXMLProductReader();

                using (StreamReader sr = new StreamReader(aMemStream, Encoding.UTF8))
                {
                  aProductData.DataToParse = sr.ReadToEnd();

                  // The parsed item list is used further down to choose which pictures belong to
                  // this package.
                  aProductData.ParseDataPool();
                  aProductData.ParseMetaData();
                  aProductData.ParseItemData();
                }

                
                // A second content file is only copied, not parsed, so pictures are matched
                // against the first file's items alone.
                if (PackageMetaData.PackageMetaData.Products.Count > 1)
                {
                  sContentFilename = System.IO.Path.Combine(aList[i], PackageMetaData.PackageMetaData.Products[1].sContentFile);
                  aMemStream = new MemoryStream(File.ReadAllBytes(sContentFilename));
                  aMemStream.Position = 0;
                  await aZip.WriteStreamToZip(PackageMetaData.PackageMetaData.Products[1].sContentFile, aMemStream);

                  aMemStream.Dispose();
                }

                // A missing image file throws here; the same bytes are stored twice, as
                // <ProductID>.png and <ProductID>_old.png.
                aMemStream = new MemoryStream(File.ReadAllBytes(System.IO.Path.Combine(aList[i], PackageMetaData.PackageMetaData.sProductImage)));

                if (aMemStream != null)
                {
                  aMemStream.Position = 0;
                  App.DPFF.WriteIsolatedStorageStream(System.IO.Path.Combine(sDirName, PackageMetaData.PackageMetaData.sProductID + ".png"), aMemStream, true);
                  aMemStream.Position = 0;
                  App.DPFF.WriteIsolatedStorageStream(System.IO.Path.Combine(sDirName, PackageMetaData.PackageMetaData.sProductID + "_old.png"), aMemStream, true);
                  aMemStream.Dispose();
                  aMemStream = null;

                }

                // Copy pictures too
                // From Storage/Emulated/0/
                //                        /Android/
                //                        /Pictures/Vokabeltrainer Bilder/
                //                                                       /xyz.png
                //                                                       /abc.png
                string sPath = System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath, "Vokabeltrainer Bilder");
                // A missing picture folder yields null, and the picture step is skipped.
                string[] aPicList = Directory.Exists(sPath) ? Directory.GetFiles(sPath) : null;
                int nCopied = 0;

                if ( aPicList != null )
                {
                  for (int idx = 0; idx < aPicList.Count(); idx++)
                  {
                    string sFilename = aPicList.ElementAt(idx);
                    string sName = System.IO.Path.GetFileNameWithoutExtension(sFilename);
                    
                    // Matches on file name without extension, e.g. "abc.png" is added as
                    // assets/picture/abc.png when an item has sID "abc".
                    if( aProductData.ProductItems.m_ItemList.FirstOrDefault(y => y.sID == sName ) != null )
                    {
                      aMemStream = new MemoryStream(File.ReadAllBytes(sFilename));


                      if (aMemStream != null)
                      {
                        aMemStream.Position = 0;
                        nCopied++;
                        await aZip.WriteStreamToZip("assets/picture/" + System.IO.Path.GetFileName(sFilename), aMemStream);
                        aMemStream.Dispose();
                        aMemStream = null;
                      }
                    }
                  }
                }

                CVMAAvailableProducts aPackageVMA = new CVMAAvailableProducts();
                // The existing registry is read first so that earlier entries remain when the file
                // is written back.
                aPackageVMA.ReadFile("packages.json", true);
                aPackageVMA.AddProduct(PackageMetaData.PackageMetaData, sDirName + "\\productdata\\" + sDirName + ".pkg", false);
                aPackageVMA.WriteFile("packages.json", true);
                aMemStream = null;
              }
              else
              {
                // Keeps the "products" folder from being deleted, yet bRet is still set to true
                // for this folder below.
                bAllRead = false;
              }
              aZip.Close();
              aZip = null;
              streamMeta = null;


              bRet = true;
            }

          }

          // Source data is removed only when no metadata read failed; an exception skips this
          // step.
          if (bAllRead)
            App.DPFF.DeleteIsolatedStorageDir("products");
        }
      }
      catch (Exception ex)
      {
        // The returned value is whatever bRet held when the error occurred, so folders finished
        // earlier still count.
        App.HandleError(ex);
      }

      return bRet;
    }

    public string ProductID { get; set; }
    public string ProductName { set; get; }
    public string SourceLang { set; get; }
    public string TargetLang { set; get; }
    public string ProductImage { set; get; }
    public CPackageMeta PackageMetaData { set; get; }


    // ----------------------------------------------
    public VTA_UserWordsImportOld()
    {
      try
      {
        // DoAction is async void, so the constructor returns at its first await while the import
        // continues.
        DoAction();
      }
      catch (Exception ex)
      {
        App.HandleError(ex);
      }
    }

    ~VTA_UserWordsImportOld()
    {
    }

    public async void DoAction()
    {
      // An empty folder list returns false, so the flag stays false and the import runs again next
      // time.
      if (App.DataProvider.UserData.AppGlobalsData.bOwnWordsImported == false)
      {
        App.DataProvider.UserData.AppGlobalsData.bOwnWordsImported = await DoImportAndroid();
        App.DataProvider.UserData.SaveAppGlobalsData();

        // Replace Icons if CurrentPage is MyProuctsPage and data exists
        if (App.NaviHelper.CurPageType == PageType.VTA_MyProductsPage && App.DataProvider.InstalledProducts != null)
        {
          // Re-reads the registry and reloads the page so newly added packages show up.
          App.DataProvider.InstalledProducts.ReadFile("packages.json", true);
          App.NaviHelper.Reload();
        }
      }
    }
  }
}
