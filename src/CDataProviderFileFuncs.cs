/*
 * Reads and writes app data on Android from three sources: files under the app's private files
 * directory, a zip archive that is opened once and kept open, and packaged assets fetched through
 * App.ResManager. Lookups such as GetFile and the MyLoadImage overloads try these sources in a
 * fixed order and return the first stream they get. Local paths are built by combining with
 * GetLocalPath() and turning backslashes into slashes. OpenZip must succeed before any zip read,
 * because m_bDirectZip gates zip access and also picks the path prefixes. Most failures go to
 * App.HandleError and yield null, false, an empty string or -1 instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Android.Media;
using Plugin.Permissions.Abstractions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Android.OS;


namespace VTA
{
	public class CDataProviderFileFuncs
	{
		/// <summary>
		/// Created in the constructor and set to null by FreeZip and the finalizer. If construction
		/// throws, it stays null and OpenZip returns false.
		/// </summary>
		private CZipReader m_Zip;
		/// <summary>
		/// Becomes true only when OpenPermanentZipFile reports success, and only OpenZip changes
		/// it. Zip reads, ExistsZipFile, GetIsolatedStorageFileSize and the picture and sound path
		/// getters all branch on it.
		/// </summary>
		private bool m_bDirectZip;

		public CDataProviderFileFuncs()
		{
			try
			{
				m_Zip = new CZipReader();
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}

		~CDataProviderFileFuncs()
		{
			m_Zip = null;
		}


		public bool OpenZip(string sZipFile)
		{
			try
			{
				if (m_Zip != null)
				{
					// Cleared first so that, if the open throws, the flag stays false and zip
					// lookups are skipped.
					m_bDirectZip = false;
					m_bDirectZip = m_Zip.OpenPermanentZipFile(sZipFile, ZipArchiveMode.Read);
					return m_bDirectZip;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		public bool CloseZip()
		{
			try
			{
				if (m_Zip != null)
				{
					m_Zip.Close();
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		/// <summary>
		/// Drops the reader and forces a collection. From then on OpenZip returns false, because
		/// m_Zip is null.
		/// </summary>
		public bool FreeZip()
		{
			try
			{
				m_Zip = null;
				GC.Collect();
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		public Stream ReadFile(string sFile)
		{
			try
			{
				// Reads from the packaged app assets, not from the private files directory. Paths
				// prefixed with "installed::" end up here.
				return App.ResManager.GetAsset(sFile);
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return null;
		}

		public string ReadFileAsString(string sFile)
		{
			string aData = "";
			try
			{
				// If ReadFile returns null, the StreamReader constructor throws
				// ArgumentNullException, which is caught, so a missing asset yields "".
				using (var reader = new StreamReader(ReadFile(sFile)))
				{
					aData = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return aData;
		}


		/// <summary>
		/// Tries candidate locations in order and returns the first hit. Example with DataRootPath
		/// "x/" and sFile "a.png": local x/a.png, then x/assets/audio/a.png, x/assets/meta/a.png,
		/// x/assets/picture/a.png, then local a.png, then the asset a.png. Names containing
		/// "installed::" skip every local probe and go to the assets with the string unchanged.
		/// </summary>
		public Stream GetFile(string sFile, bool bCallExHandler = true)
		{
			try
			{
				if ((!string.IsNullOrEmpty(sFile)))
				{
					MemoryStream theStream = null;

					if (sFile.IndexOf("installed::") < 0)
					{
						// Local probes pass false, so a missing file is silent and the search
						// simply moves on to the next candidate.
						theStream = ReadIsolatedStorageStream(App.DataProvider.DataRootPath + sFile, false);

						if (theStream != null)
						{
							return theStream;
						}

						theStream = ReadIsolatedStorageStream(App.DataProvider.DataRootPath + "assets/audio/" + sFile, false);

						if (theStream != null)
						{
							return theStream;
						}

						theStream = ReadIsolatedStorageStream(App.DataProvider.DataRootPath + "assets/meta/" + sFile, false);

						if (theStream != null)
						{
							return theStream;
						}

						theStream = ReadIsolatedStorageStream(App.DataProvider.DataRootPath + "assets/picture/" + sFile, false);

						if (theStream != null)
						{
							return theStream;
						}

						theStream = ReadIsolatedStorageStream(sFile, false);

						if (theStream != null)
						{
							return theStream;
						}
					}

					Stream theResStream = ReadFile(sFile);
					if (theResStream != null)
					{
						return theResStream;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return null;
		}

		/// <summary>
		/// Assigns the source built by the ImageSource overload. The result only tells whether a
		/// source object was produced; that overload wraps even a null stream, so true does not by
		/// itself mean data was found.
		/// </summary>
		public bool MyLoadImage(string sFile, Xamarin.Forms.Image aImage, bool bCompletePath = false, bool bCallExHandler = true, bool bTryFromInternal = true)
		{
			if ((aImage != null))
			{
				aImage.Source = MyLoadImage(sFile, bCompletePath, bCallExHandler, bTryFromInternal);

				return aImage.Source != null;


			}
			return false;
		}


		/// <summary>
		/// No lookup happens here. The name is stored in MySource, and true is returned for any
		/// non-null image; the other parameters are not consulted.
		/// </summary>
		public bool MyLoadImage(string sFile, CMyImage aImage, bool bCompletePath = false, bool bCallExHandler = true, bool bTryFromInternal = true)
		{
			if ((aImage != null))
			{
				aImage.MySource = sFile;

				return true;
			}
			return false;
		}

		/// <summary>
		/// Resolves a name in one of three ways. A name with "installed::Assets/" is cut after that
		/// marker and read as an asset, so "installed::Assets/img/a.png" becomes
		/// ReadFile("img/a.png"). A name with only "installed::" is cut after that marker. Any
		/// other name is first checked on disk under the package picture path, then read from the
		/// zip. If nothing is found and bTryFromInternal is set, GetFile tries the unmodified name
		/// and then the adjusted one.
		/// </summary>
		public ImageSource MyLoadImage(string sFile, bool bCompletePath = false, bool bCallExHandler = true, bool bTryFromInternal = true)
		{
			try
			{
				Stream aNewStream = null;

				string sPath = "installed::Assets/";
				string sOrgFile = sFile;
				if (sFile.IndexOf(sPath) > -1)
                {
					aNewStream = ReadFile(sFile.Substring(sFile.IndexOf(sPath) + sPath.Length));
				}
				else if(sFile.IndexOf("installed::") > -1)
				{
					sPath = "installed::";
					aNewStream = ReadFile(sFile.Substring(sFile.IndexOf(sPath) + sPath.Length));
				}
				else
				{
					// Test, ob das file im lokalen ordner installed als picture vorhanden ist
					string sInstalledFile = sFile;
					// Only the file name part is kept. Example: "pics/a.png" becomes DataRootPath
					// + sPicturePath + "/a.png".
					if ((!bCompletePath && App.DataProvider.PackageMetaData != null))
					{
						// Extend if completePath is false
						sInstalledFile = App.DataProvider.DataRootPath + App.DataProvider.PackageMetaData.PackageMetaData.sPicturePath + "/" + Path.GetFileName(sFile);
					}

					// Any exception from this disk probe is swallowed, so the zip and fallback
					// lookups still run.
					try
					{
						// Direct from filesystem
						if (File.Exists(Path.Combine(App.DPFF.GetLocalPath(), sInstalledFile)))
							return ImageSource.FromFile(Path.Combine(App.DPFF.GetLocalPath(), sInstalledFile));
					}
					catch
					{
					}

					// Only names without a slash count as bare. "a.png" becomes
					// "assets/picture/a.png" when the zip is open, and otherwise CurrentProductID
					// + "/productdata/assets/picture/a.png".
					if ((!bCompletePath && sFile.IndexOf('/') < 0))
					{
						sFile = App.DPFF.GetCurrentPicPath() + sFile;
					}

					aNewStream = ReadZipStream(sFile, bCallExHandler);
				}

				if (aNewStream == null & bTryFromInternal)
				{
					// sOrgFile keeps the name before the picture-path prefix was added, so the
					// local search is tried with the caller's name first.
					aNewStream = GetFile(sOrgFile, bCallExHandler);

					if (aNewStream == null)
					{
						aNewStream = GetFile(sFile, bCallExHandler);
					}
				}

				// The lambda captures a stream that is already resolved, so no lookup is deferred
				// to the moment the image loads.
				return ImageSource.FromStream(() => { return aNewStream; });
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}

		/// <summary>
		/// Uses the same resolution as the ImageSource overload but skips the direct disk check
		/// under the package picture path. It returns the raw stream, which the caller then owns.
		/// </summary>
		public Stream MyLoadImageStream(string sFile, bool bCompletePath = false, bool bCallExHandler = true, bool bTryFromInternal = true)
		{
			try
			{
				Stream aNewStream = null;

				string sPath = "installed::Assets/";
				string sOrgFile = sFile;
				if (sFile.IndexOf(sPath) > -1)
				{
					aNewStream = ReadFile(sFile.Substring(sFile.IndexOf(sPath) + sPath.Length));
				}
				else if (sFile.IndexOf("installed::") > -1)
				{
					sPath = "installed::";
					aNewStream = ReadFile(sFile.Substring(sFile.IndexOf(sPath) + sPath.Length));
				}
				else
				{
					if ((!bCompletePath && sFile.IndexOf('/') < 0))
					{
						sFile = App.DPFF.GetCurrentPicPath() + sFile;
					}

					aNewStream = ReadZipStream(sFile, bCallExHandler);
				}

				if (aNewStream == null & bTryFromInternal)
				{
					aNewStream = GetFile(sOrgFile, bCallExHandler);

					if (aNewStream == null)
					{
						aNewStream = GetFile(sFile, bCallExHandler);
					}
				}

				return aNewStream;
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}




		// IsolatedStorage-Funktionen ------------------------------------------------------------------------------------------------

		public bool WriteIsolatedStorageFile(string sFile, string sContent)
		{
			bool bResult = false;
			try
			{
				// Writes the whole file as UTF-8, replacing any old content. It never creates
				// directories, so a missing parent directory makes the result false.
				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");

				if (Directory.Exists(Path.GetDirectoryName(sAbsFile) + "/"))
				{
					byte[] content = System.Text.Encoding.UTF8.GetBytes(sContent);
					File.WriteAllBytes(sAbsFile, content);

					bResult = true;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return bResult;
		}


		public string ReadIsolatedStorageFile(string sFile)
		{
			string aData = "";
			try
			{
				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");

				// A missing file returns "" without calling the error handler. The file is read
				// fully into memory before it is decoded.
				if (File.Exists(sAbsFile))
				{
					System.IO.MemoryStream theStream = new MemoryStream(File.ReadAllBytes(sAbsFile));

					if (theStream != null)
					{
						using (var reader = new StreamReader(theStream, System.Text.Encoding.UTF8))
						{
							aData = reader.ReadToEnd();
						}
						theStream = null;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return aData;
		}


		public string ReadZipFile(string sFile)
		{
			string aData = "";
			try
			{
				// If no zip is open, or the entry yields no stream, the result is "".
				if ((m_bDirectZip))
				{
					Stream theStream = m_Zip.ReadStreamFromZip(sFile);
					if (theStream != null)
					{
						using (var reader = new StreamReader(theStream, System.Text.Encoding.UTF8))
						{
							aData = reader.ReadToEnd();
						}
						theStream = null;
						return aData;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return aData;
		}


		public bool ExistsZipFile(string sFile)
		{
			bool bResult = false;
			try
			{
				if ((m_bDirectZip))
				{
					// Counts an entry only when its size is above zero, so an empty entry reads as
					// absent. With no zip open the result is false.
					return m_Zip.GetEntrySize(sFile) > 0; 
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return bResult;
		}

		public bool WriteIsolatedStorageStream(string sFile, Stream aStream, bool bCallExHandler = true)
		{
			bool bResult = false;
			try
			{
				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");

				// As in WriteIsolatedStorageFile, the parent directory must already exist.
				if (Directory.Exists(Path.GetDirectoryName(sAbsFile) + "/")) 
				{
					// The buffer is sized to the stream's full Length and filled by one Read from
					// the current position. The stream should therefore be at position 0, as
					// EncryptDecrypt's results are.
					byte[] bin = new byte[aStream.Length];
					aStream.Read(bin, 0, (int)aStream.Length);
					File.WriteAllBytes(sAbsFile, bin);


					bResult = true;
				}


			}
			catch (Exception e)
			{
				if (bCallExHandler)
				{
					App.HandleError(e);
				}
			}

			return bResult;
		}


		/// <summary>
		/// Returns an in-memory copy positioned at 0, or null when the file is missing. An
		/// IOException is ignored whatever bCallExHandler says; other exceptions are reported only
		/// when that flag is true.
		/// </summary>
		public MemoryStream ReadIsolatedStorageStream(string sFile, bool bCallExHandler = true)
		{
			Stream aStream = null;
			try
			{
				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");

				if (File.Exists(sAbsFile))
				{
					aStream = new MemoryStream(File.ReadAllBytes(sAbsFile));
					aStream.Position = 0;
				}
			}
			catch (IOException)
			{
			}
			catch (Exception e)
			{
				if (bCallExHandler)
				{
					App.HandleError(e);
				}
			}

			return (MemoryStream)aStream;
		}

		public Stream ReadZipStream(string sFile, bool bCallExHandler = true)
		{
			try
			{
				if (m_bDirectZip)
				{
					// When no zip is open, null is returned without touching m_Zip.
					return m_Zip.ReadStreamFromZip(sFile);
				}

			}
			catch (Exception e)
			{
				if (bCallExHandler)
				{
					App.HandleError(e);
				}
			}

			return null;
		}

		public void DeleteIsolatedStorageFile(string sFile)
		{
			try
			{
				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");

				if (File.Exists(sAbsFile))
				{
					File.Delete(sAbsFile);
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}

		public void CopyIsolatedStorageFile(string sFile, string sTargetDir)
		{
			try
			{
				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile).Replace("\\", "/");
				// The target keeps the source's relative path: sFile "a/b.txt" with sTargetDir
				// "bak" gives local/bak/a/b.txt. Only sTargetDir is created, and an existing
				// target is overwritten.
				string sTargetFile = Path.Combine(App.DPFF.GetLocalPath(), sTargetDir, sFile).Replace("\\", "/");

				CheckIsolatedStorageDir(sTargetDir);

				if (File.Exists(sAbsFile))
				{
					File.Copy(sAbsFile, sTargetFile, true);
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}

		/// <summary>
		/// Returns 1 for an empty name or a newly created directory. It returns 0 when the
		/// directory already exists or an error occurs.
		/// </summary>
		public int CheckIsolatedStorageDir(string sDir)
		{
			try
			{
				if (string.IsNullOrEmpty(sDir))
				{
					return 1;
				}

				string sDirFull = Path.Combine(App.DPFF.GetLocalPath(), sDir);
				sDirFull = sDirFull.Replace("\\", "/");
				if ((!Directory.Exists(sDirFull + "/")))
				{
					DirectoryInfo theNewDir = Directory.CreateDirectory(sDirFull);
					if ((theNewDir != null))
					{
						return 1;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return 0;
		}

		public void DeleteIsolatedStorageDir(string sDir)
		{
			try
			{
				if (!ExistsIsolatedStorageDir(sDir))
				{
					return;
				}

				string sDirFull = Path.Combine(App.DPFF.GetLocalPath(), sDir);
				sDirFull = sDirFull.Replace("\\", "/");
				// Deletes recursively, including all files and subdirectories.
				Directory.Delete(sDirFull, true);
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}

		public bool ExistsIsolatedStorageFile(string sFile)
		{
			try
			{
				if (string.IsNullOrEmpty(sFile))
				{
					return false;
				}

				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");
				return File.Exists(sAbsFile);
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		public bool ExistsIsolatedStorageDir(string sDir)
		{
			try
			{
				if (string.IsNullOrEmpty(sDir))
				{
					return false;
				}

				string sDirFull = Path.Combine(App.DPFF.GetLocalPath(), sDir);
				sDirFull = sDirFull.Replace("\\", "/");
				return Directory.Exists(sDirFull + "/");
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		public bool RenameIsolatedStorageDir(string sOld, string sNew)
		{
			try
			{
				sOld = sOld.Replace("\\", "/");
				sNew = sNew.Replace("\\", "/");


				// Directory.Move throws when the target exists, and that is caught, so the result
				// is false.
				Directory.Move(Path.Combine(App.DPFF.GetLocalPath(), sOld + "/"), Path.Combine(App.DPFF.GetLocalPath(), sNew + "/"));

				return true;
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		public bool RenameIsolatedStorageFile(string sOld, string sNew)
		{
			try
			{
				sOld = sOld.Replace("\\", "/");
				sNew = sNew.Replace("\\", "/");

				// Moves only when the source exists and the target does not, so existing files are
				// never overwritten.
				if (ExistsIsolatedStorageFile(sOld) && !ExistsIsolatedStorageFile(sNew))
				{
					File.Move(Path.Combine(App.DPFF.GetLocalPath(), sOld), Path.Combine(App.DPFF.GetLocalPath(), sNew));

					return true;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return false;
		}

		public double GetIsolatedStorageFileSize(string sFile)
		{
			try
			{
				// With a zip open, the zip entry size wins. Any value above -1, including 0, is
				// returned; -1 falls through to the local file. Without either source the result
				// is -1.
				if ((m_bDirectZip))
				{
					long l = m_Zip.GetEntrySize(sFile);
					if (l > -1)
					{
						return l;
					}
				}

				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), sFile);
				sAbsFile = sAbsFile.Replace("\\", "/");
				if (File.Exists(sAbsFile))
				{
					FileInfo info = new FileInfo(sAbsFile);
					if (info != null)
					{
						return info.Length;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return -1;
		}

		public bool SetAttribute(string sPath, bool bIsDir, FileAttributes aAttrib)
		{
			try
			{
				string sAbsPath = Path.Combine(App.DPFF.GetLocalPath(), sPath);
				sAbsPath = sAbsPath.Replace("\\", "/");
				if (bIsDir)
				{
					if (Directory.Exists(sAbsPath))
					{
						DirectoryInfo info = new DirectoryInfo(sAbsPath);
						if (info != null)
						{
							// Directories keep only the attribute bits present both in their
							// current attributes and in aAttrib. Files instead get aAttrib set as
							// given.
							info.Attributes = info.Attributes & aAttrib;

							return true;
						}
					}
				}
				else
				{
					if (File.Exists(sAbsPath))
					{
						File.SetAttributes(sAbsPath, aAttrib);

						return true;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return false;
		}

		public int GetIsolatedStorageFileCount(string sDir)
		{
			try
			{
				string sDirFull = Path.Combine(App.DPFF.GetLocalPath(), sDir);
				sDirFull = sDirFull.Replace("\\", "/");
				if (Directory.Exists(sDirFull + "/"))
				{
					// Counts only files directly inside the directory, not subdirectories. A
					// missing directory gives 0.
					string[] arFiles = Directory.GetFiles(sDirFull);
					if (arFiles != null)
					{
						int nCount = arFiles.Length;
						arFiles = null;
						return nCount;
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return 0;
		}

		public string[] GetIsolatedStorageFiles(string sDir)
		{
			try
			{
				string sDirFull = Path.Combine(App.DPFF.GetLocalPath(), sDir);
				sDirFull = sDirFull.Replace("\\", "/");
				if (Directory.Exists(sDirFull + "/")) 
				{
					// Returns full paths, not names relative to local storage; a missing directory
					// gives null.
					return Directory.GetFiles(sDirFull);
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}

		public string[] GetIsolatedStorageDirs(string sDir)
		{
			try
			{
				string sDirFull = Path.Combine(App.DPFF.GetLocalPath(), sDir);
				sDirFull = sDirFull.Replace("\\", "/");
				if (Directory.Exists(sDirFull + "/")) 
				{
					return Directory.GetDirectories(sDirFull);
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}



		public CPackageMeta ReadPackageMeta(string sProductID)
		{
			try
			{
				CPackageMeta aPackageMeta = new CPackageMeta();
				if ((aPackageMeta != null))
				{
					// The path is sProductID, then DataRootPath, then "package.meta", joined in
					// that order with no separator added.
					aPackageMeta.ReadFile(sProductID + App.DataProvider.DataRootPath + "package.meta");

					return aPackageMeta;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}




		/// <summary>
		/// Compares the first bytes of the stream with the fixed marker array and then rewinds to
		/// 0. The check runs only when App.DownloadProvider is set, and otherwise gives false. A
		/// stream shorter than the marker leaves zero bytes in the buffer, so it does not match.
		/// </summary>
		public bool IsEncrypted(Stream aStream)
		{
			try
			{
				if ((aStream != null))
				{
					byte[] header = { 0x63,0x73,0x76,0x2e,0x65,0x6e,0x63,0x6f,0x64,0x65,0x64 };

					if (App.DownloadProvider != null)
					{
						byte[] bin = new byte[header.Length];
						aStream.Read(bin, 0, header.Length);

						aStream.Position = 0;

						if (System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(bin, header))
						{
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
			return false;
		}

		public string EncryptDecrypt(bool bEncrypt, string aData)
		{
			try
			{
				// The text goes through the stream overload as UTF-8 and comes back as UTF-8. If
				// that overload returns null, the Length access throws, and the result is null.
				Stream aNewStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(aData));

				Stream dispStream = EncryptDecrypt(bEncrypt, aNewStream);

				aNewStream.Dispose();
				aNewStream = null;

				byte[] bin = new byte[dispStream.Length];
				dispStream.Read(bin, 0, (int)dispStream.Length);

				dispStream.Dispose();
				dispStream = null;

				// Encoding als UTF8
				return System.Text.Encoding.UTF8.GetString(bin);
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}

		/// <summary>
		/// Returns a new MemoryStream at position 0, or null when App.DownloadProvider is unset.
		/// Decrypting input that lacks the marker copies it unchanged and disposes the input
		/// stream. Decrypting marked input strips the marker before App.Encrypter runs. Encrypting
		/// reads the whole input from its current position and puts the marker in front of the
		/// result.
		/// </summary>
		public Stream EncryptDecrypt(bool bEncrypt, Stream aStream)
		{
			try
			{
				if (App.DownloadProvider != null)
				{
					byte[] header = { 0x63, 0x73, 0x76, 0x2e, 0x65, 0x6e, 0x63, 0x6f, 0x64, 0x65, 0x64 };

					MemoryStream aNewStream = null;
					byte[] aData = null;

					if (!bEncrypt)
					{
						// Check ob verschlüsselt mit header
						byte[] bin = new byte[header.Length];
						aStream.Read(bin, 0, header.Length);

						// Only the marker-sized prefix has been consumed at this point. The
						// unmarked branch rewinds before copying, so no bytes are lost.
						if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(bin, header))
						{
							// Nicht verschlüsselt 
							aStream.Position = 0;
							aNewStream = new MemoryStream();
							aStream.CopyTo(aNewStream);

							aStream.Dispose();
							aStream = null;

							// Stream wieder auf Anfang
							aNewStream.Position = 0;

							return aNewStream;
						}
						else
						{
							// Bei Verschlüsselung header abschneiden
							aStream.Position = header.Length;
							// Example: a 100-byte input with the 11-byte marker passes the
							// remaining 89 bytes to the encrypter.
							aData = new byte[(int)aStream.Length - header.Length];
							aStream.Read(aData, 0, (int)aStream.Length - header.Length);
						}
					}

					try
					{
						if ((aData == null))
						{
							aData = new byte[(int)aStream.Length];
							aStream.Read(aData, 0, (int)aStream.Length);
						}

						byte[] aEncDecData = App.Encrypter.EncryptDecrypt(aData, bEncrypt, false);
						// A null result from the encrypter is treated as a no-op, and the input
						// bytes pass through unchanged.
						if ((aEncDecData == null))
						{
							aEncDecData = aData;
						}

						if (bEncrypt)
						{
							// Bei unverschlüsselt header davor schreiben
							aNewStream = new MemoryStream();
							aNewStream.Write(header, 0, header.Length);
							aNewStream.Write(aEncDecData, 0, aEncDecData.Length);
							aNewStream.Position = 0;
						}
						else
						{
							aNewStream = new MemoryStream(aEncDecData);
						}

						aEncDecData = null;
					}
					catch 
					{
						// If encryption throws, the raw bytes are returned without a marker. When
						// decrypting, these are already stripped of the marker.
						aNewStream = new MemoryStream(aData);
					}

					aData = null;

						return aNewStream;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}

			return null;
		}

		/// <summary>
		/// Encrypts a local file in place when it is non-empty and not yet marked. IsEncrypted
		/// rewinds the stream, so EncryptDecrypt reads it from the start. The encrypted stream is
		/// written back over the same path.
		/// </summary>
		public void EncryptFileIfNeeded(string sFile)
		{
			try
			{
				Stream aStream = ReadIsolatedStorageStream(sFile, false);

				if (aStream != null && aStream.Length > 0)
				{
					if (!IsEncrypted(aStream))
					{
						Stream encStream = EncryptDecrypt(true, aStream);

						WriteIsolatedStorageStream(sFile, encStream, false);

						encStream.Dispose();
						encStream = null;
					}

					aStream.Dispose();
					aStream = null;
				}
			}
			catch (Exception e)
			{
				App.HandleError(e);
			}
		}

		public void DecryptFile(string sFile, string sFileDec)
		{

		}





		public bool WriteLogFile(string sContent)
		{
			bool bResult = false;
			try
			{
				// The size is looked up through GetIsolatedStorageFileSize, which checks an open
				// zip before local storage.
				double size = GetIsolatedStorageFileSize("errorlog.txt");

				// Above 10 * 1024 * 1024 = 10,485,760 bytes, the log is deleted and restarts with
				// this entry.
				if (size > 10 * 1024 * 1024)
				{
					DeleteIsolatedStorageFile("errorlog.txt");
				}

				// Each entry holds the product ID and local time, then the content, the app object
				// and memory summaries, and a blank line.
				string sFinalContent = App.DataProvider.CurrentProductID + "  /  " + DateTime.Now.ToLocalTime().ToString() + "\r\n" + sContent + "\r\n" + App.GetAppObjectsAsString() + "\r\n" + App.GetMemAsString() + "\r\n\r\n";

				string sAbsFile = Path.Combine(App.DPFF.GetLocalPath(), "errorlog.txt");

				sAbsFile = sAbsFile.Replace("\\", "/");

				if (Directory.Exists(Path.GetDirectoryName(sAbsFile) + "/"))
				{
					byte[] content = System.Text.Encoding.UTF8.GetBytes(sContent);
					File.AppendAllText(sAbsFile, sFinalContent, System.Text.Encoding.UTF8);

					bResult = true;
				}
			}
			catch (Exception e)
			{
				// Exceptions here are swallowed instead of being passed to App.HandleError.
				string sMess = e.Message;
			}

			return bResult;
		}


		public void SendLogFileAsMail()
		{
			try
			{
                var aList = new List<string>();
                aList.Add("support@publisher.example");
                var message = new Xamarin.Essentials.EmailMessage
				{
					Subject = "Vallevia Vokabeltrainer App - Errorlog",
					Body = "",
					To = aList
				};

				// Attaches the local error log by its absolute path.
				message.Attachments.Add(new Xamarin.Essentials.EmailAttachment(Path.Combine(App.DPFF.GetLocalPath(), "errorlog.txt").Replace("\\", "/")));

				// The compose task is started without awaiting it, so only synchronous exceptions
				// reach the empty catch.
				Xamarin.Essentials.Email.ComposeAsync(message);
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// With a zip open, paths are relative to the zip root. Otherwise they sit under the
		/// current product's productdata folder in local storage.
		/// </summary>
		public string GetCurrentPicPath()
		{
			if (m_bDirectZip)
			{
				return "assets/picture/";
			}

			return App.DataProvider.CurrentProductID + "/productdata/assets/picture/";

		}

		public string GetCurrentSoundPath()
		{
			if (m_bDirectZip)
			{
				return "assets/audio/";
			}

			return App.DataProvider.CurrentProductID + "/productdata/assets/audio/";

		}

		public string GetLocalPath()
		{

			string path = "";

			// The app-private files directory, which is the base for every isolated storage path
			// in this class.
			path = Android.App.Application.Context.FilesDir.Path;
            
            return path;

		}

		public string GetExportPath()
		{

			string path = "";

            // The public Documents directory, created here if it does not exist yet.
            path = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).ToString(); 

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

			return path;

		}


	}
}
