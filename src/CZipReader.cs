/*
 * Wraps System.IO.Compression archives for the app's storage layer, which it reaches through
 * App.DPFF. One archive can be held open across calls through OpenPermanentZipFile. Later calls
 * then read entries into memory, replace or add entries, or give their size, and Close or the
 * finalizer disposes the archive. A single AutoResetEvent gates the instance's entry methods so
 * only one works at a time, and each exit path sets it again. A static method unpacks a stored zip
 * into a folder and deletes the zip, while WriteZip packs a local folder into a new archive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace VTA
{
	internal class CZipReader
	{
		/// <summary>
		/// Local storage root with a trailing slash; it stays null if App.DPFF is null at
		/// construction, until OpenPermanentZipFile sets it.
		/// </summary>
		string m_sLocalFolder;
        /// <summary>
        /// Archive held open between calls; null when none is open.
        /// </summary>
        ZipArchive m_Zip;
		string m_sFile;
		/// <summary>
		/// Starts signalled, so the first WaitOne passes at once; every gated method must call Set
		/// on each exit or later callers block.
		/// </summary>
		private readonly AutoResetEvent m_MRE = new AutoResetEvent(true);

        public CZipReader()
		{
            if (App.DPFF != null)
            {
				m_sLocalFolder = App.DPFF.GetLocalPath() + "/";
			}
			
		}

        /// <summary>
        /// Disposes a held archive if Close was never called; exceptions are swallowed so none
        /// escapes the finalizer.
        /// </summary>
        ~CZipReader()
		{
			try
			{
				if (m_Zip != null)
				{
					m_Zip.Dispose();
				}
				m_Zip = null;
			}
			catch
			{ }
			return;
		}

		/// <summary>
		/// Same cleanup as the finalizer; a second call does nothing because m_Zip is already null.
		/// </summary>
		public void Close()
        {
			try
			{
				if (m_Zip != null)
				{
					m_Zip.Dispose();
				}
				m_Zip = null;
			}
			catch
			{}
		}

		/// <summary>
		/// Disposes any archive already held before opening the new one. Read mode reads through
		/// App.DPFF, Update opens the existing local file read/write, and any other mode creates or
		/// truncates it. Returns false on a null stream or any exception, leaving m_Zip null.
		/// </summary>
		public bool OpenPermanentZipFile(string sZipFile, ZipArchiveMode aMode = ZipArchiveMode.Read)
		{
			try
			{
				m_sLocalFolder = App.DPFF.GetLocalPath() + "/";
				if (m_Zip != null)
				{
					m_Zip.Dispose();
				}
				m_Zip = null;
                Stream aStream = null;
                if (aMode == ZipArchiveMode.Read)
                {
					// Paths containing "assets/" in any case are read as bundled files; all others
					// come from isolated storage.
					int a = sZipFile.ToLower().IndexOf("assets/");
					if (a>-1)
                    {
						aStream = App.DPFF.ReadFile(sZipFile);
					} else
                    {
						aStream = App.DPFF.ReadIsolatedStorageStream(sZipFile, true);
					}
				}
				else if (aMode == ZipArchiveMode.Update)
				{
					string sFilename = Path.Combine(App.DPFF.GetLocalPath(), sZipFile);
					// Backslashes become forward slashes, so root "/x" and "data\\a.zip" give
					// "/x/data/a.zip".
					sFilename = sFilename.Replace("\\", "/");
					aStream = new FileStream(sFilename, FileMode.Open, FileAccess.ReadWrite);
				}
				else
				{
					string sFilename = Path.Combine(App.DPFF.GetLocalPath(), sZipFile);
					sFilename = sFilename.Replace("\\", "/");
					aStream = new FileStream(sFilename, FileMode.Create);
				}
				if (aStream != null)
				{
					m_sFile = sZipFile;
					m_Zip = new ZipArchive(aStream, aMode);
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Opens its own temporary archive from sZipFile instead of using m_Zip, then copies the
		/// first matching entry into TargetObj. Returns false for an empty name, a null target, a
		/// null stream or no match.
		/// </summary>
		public bool ReadStreamFromZip(string sZipFile, string sFileName, Stream TargetObj)
        {
			m_MRE.WaitOne();

			try
			{
				Stream aStream = null;

				if (sFileName != "" && TargetObj != null)
				{
					int a = sZipFile.ToLower().IndexOf("assets/");
					if (a > -1)
					{
						aStream = App.DPFF.ReadFile(sZipFile);
					}
					else
					{
						aStream = App.DPFF.ReadIsolatedStorageStream(sZipFile, true);
					}
					if (aStream != null)
					{
						bool bRet = false;
						using (ZipArchive zip = new ZipArchive(aStream, ZipArchiveMode.Read))
						{
							foreach (ZipArchiveEntry entry in zip.Entries)
							{
								// Both names are normalised to backslashes first, so "a/b.txt"
								// matches an entry stored as "a\\b.txt".
								if (entry.FullName.Replace("/", "\\").CompareTo(sFileName.Replace("/", "\\")) == 0)
								{
									entry.Open().CopyTo(TargetObj);
									// Rewinds so the caller reads from the start; a target that
									// cannot seek throws here, and the catch returns false.
									TargetObj.Position = 0;

									bRet = true;
									break;
								}
							}
						}
						aStream = null;
						// Set is needed before this early return because the trailing Set is
						// skipped.
						m_MRE.Set();
						return bRet;
					}
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			m_MRE.Set();
			return false;
        }

		/// <summary>
		/// Copies an entry of the held archive into a new MemoryStream at position 0. Returns null
		/// when no archive is open, the name is empty or nothing matches. The match is exact after
		/// backslashes become slashes, so case matters.
		/// </summary>
		public Stream ReadStreamFromZip(string sFileName)
		{
			m_MRE.WaitOne();

			try
			{
				if ((m_Zip != null) && (sFileName != ""))
				{
					sFileName = sFileName.Replace("\\", "/");
					ZipArchiveEntry entry = m_Zip.Entries.FirstOrDefault(x => x.FullName == sFileName);
					if (entry != null)
					{
						MemoryStream ms = new MemoryStream();
						using (Stream entryStream = entry.Open())
						{
							entryStream.CopyTo(ms);
						}
						ms.Position = 0;
						m_MRE.Set();
						return ms;
					}
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			m_MRE.Set();
			return null;
		}

		/// <summary>
		/// Only replaces an entry that already exists: it deletes the entry, creates one under the
		/// same name and writes aStream into it. A missing name returns false and adds nothing.
		/// </summary>
		public bool UpdateStreamInZip(string sFileName, Stream aStream)
		{
			m_MRE.WaitOne();

			try
			{
				if ((m_Zip != null) && (sFileName != ""))
				{
					try
					{
						// Listing entries throws on an archive opened in Create mode, so that case
						// returns false before any change.
						int iCount = m_Zip.Entries.Count;
					}
					catch 
					{
						m_MRE.Set();
						return false;
					}

					sFileName = sFileName.Replace("\\", "/");
					ZipArchiveEntry entry = m_Zip.Entries.FirstOrDefault(x => x.FullName == sFileName);
					if (entry != null)
					{
						entry.Delete();
						entry = m_Zip.CreateEntry(sFileName);

						if (entry  != null)
						{
							byte[] aFileBytes = new byte[aStream.Length];
							aStream.Read(aFileBytes, 0, (int)aStream.Length);

							using (Stream zipStream = entry.Open())
							{
								zipStream.Write(aFileBytes, 0, aFileBytes.Length);
								zipStream.Flush();
							}
							m_MRE.Set();
							return true;
						}
                    }
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			m_MRE.Set();
			return false;
		}

		/// <summary>
		/// Always adds a new entry and copies aStream into it from aStream's current position. The
		/// event stays taken across the awaits, so other gated calls wait until the copy ends.
		/// </summary>
		public async Task<bool> WriteStreamToZip(string sFileName, Stream aStream)
		{
			m_MRE.WaitOne();

			try
			{
				if ((m_Zip != null) && (sFileName != ""))
				{
					sFileName = sFileName.Replace("\\", "/");
					ZipArchiveEntry entry = m_Zip.CreateEntry(sFileName);
					using (Stream aTrgStream = entry.Open())
					{
						await aStream.CopyToAsync(aTrgStream);
						await aTrgStream.FlushAsync();

						m_MRE.Set();
						return true;
					}
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			m_MRE.Set();
			return false;
		}

        /// <summary>
        /// Synchronous form: buffers aStream.Length bytes, then writes them to the new entry.
        /// </summary>
        public bool WriteStreamToZip1(string sFileName, Stream aStream)
		{
			m_MRE.WaitOne();

			try
			{
				if ((m_Zip != null) && (sFileName != ""))
				{
					sFileName = sFileName.Replace("\\", "/");
					ZipArchiveEntry entry = m_Zip.CreateEntry(sFileName);
					using (Stream aTrgStream = entry.Open())
					{
						byte[] aFileBytes = new byte[aStream.Length];
						aStream.Read(aFileBytes, 0, (int)aStream.Length);
						aTrgStream.Write(aFileBytes, 0, aFileBytes.Length);
						aTrgStream.Flush();

						m_MRE.Set();
						return true;
					}
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			m_MRE.Set();
			return false;
		}

		/// <summary>
		/// Returns the entry's uncompressed length; -1 means no archive, an empty name, no match or
		/// an error.
		/// </summary>
		public long GetEntrySize(string sFileName)
		{
			m_MRE.WaitOne();

			long lngRet = -1;
			try
			{
				if ((m_Zip != null) && (sFileName != ""))
				{
					sFileName = sFileName.Replace("\\", "/");
					ZipArchiveEntry aEntry = m_Zip.Entries.FirstOrDefault(x => x.FullName == sFileName);
					if (aEntry != null)
					{
						lngRet = aEntry.Length;
						aEntry = null;
					}
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			m_MRE.Set();
			return lngRet;
		}

		/// <summary>
		/// Unpacks a zip from isolated storage into sTargetDir, where empty means the storage root,
		/// then deletes the zip. A null or empty source returns false and leaves the file in place.
		/// </summary>
		public static bool ExtractArchiveToTargetDir(string sZipFile, string sTargetDir)
		{
			bool bRet = false;

			try
			{
				App.DPFF.CheckIsolatedStorageDir(sTargetDir);

				Stream aStream = App.DPFF.ReadIsolatedStorageStream(sZipFile, true);
                if (aStream != null && aStream.Length > 0)
                {
					CZipReader zip = new CZipReader();
					string sFullFilename;
					Stream stream = null;
					ZipArchiveEntry aEntry = null;
					using (ZipArchive archive = new ZipArchive(aStream, ZipArchiveMode.Read))
					{
						for (int i = 0; i < archive.Entries.Count; i++)
						{
							aEntry = archive.Entries[i];
							// Entries failing the name check are skipped, not written.
							if (!IsEntryNameInsideTarget(aEntry.FullName))
							{
								continue;
							}
							if (sTargetDir!="")
                            {
								sFullFilename = sTargetDir + "/" + aEntry.FullName;
							} else
                            {
								sFullFilename = aEntry.FullName;
							}
							// Zero-length entries only create a directory, so an empty file entry
							// becomes a directory too.
							if (aEntry.Length == 0)
							{
								App.DPFF.CheckIsolatedStorageDir(sFullFilename);
							}
							else
							{
								stream = aEntry.Open();
								MemoryStream ms = new MemoryStream();
								if (ms != null)
								{
									stream.CopyTo(ms);
									ms.Position = 0;

									// If the first write fails, the parent directory is created
									// and the write repeated with the last argument true.
									if (!App.DPFF.WriteIsolatedStorageStream(sFullFilename, ms, false))
									{
										App.DPFF.CheckIsolatedStorageDir(Path.GetDirectoryName(sFullFilename));
										App.DPFF.WriteIsolatedStorageStream(sFullFilename, ms, true);
									}

									ms.Dispose();
									ms = null;
								}
								stream = null;
							}
						}
						// Empties the source stream before the zip file itself is deleted below.
						aStream.SetLength(0);
						aStream = null;
						bRet = true;
					}
					App.DPFF.DeleteIsolatedStorageFile(sZipFile);
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			return bRet;
		}

		/// <summary>
		/// Rejects null, rooted names and any name with a ".." segment between either kind of
		/// slash: "a/../b" is rejected, "a/..b" passes.
		/// </summary>
		private static bool IsEntryNameInsideTarget(string sEntryName)
		{
			if (sEntryName == null || Path.IsPathRooted(sEntryName))
			{
				return false;
			}
			foreach (string sPart in sEntryName.Split('/', '\\'))
			{
				if (sPart == "..")
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Recursively adds the files of m_sLocalFolder + sBaseDir + sSourceDir under the entry
		/// name sSourceDir + file name. Subfolders recurse with sSourceDir extended by the folder
		/// name and "/". sFilter is a case-insensitive substring of the file name, and empty files
		/// are skipped. A sBaseDir of "/" means the local root.
		/// </summary>
		private async Task WriteZipHelper(string sBaseDir, string sSourceDir, ZipArchive archive, bool bWithSubfolders=true, string sFilter = "")
		{
			try
			{
				string sFolder = m_sLocalFolder;
				if (sBaseDir != "/")
				{
					// A trailing separator is stripped before the folder is enumerated.
					sFolder = Path.Combine(m_sLocalFolder + sBaseDir + sSourceDir);
					if (sFolder[sFolder.Length - 1] == '/' || sFolder[sFolder.Length - 1] == '\\')
					{
						sFolder = sFolder.Remove(sFolder.Length - 1);
					}
				} else
                {
					sBaseDir = "";
				}
				IEnumerable<string> oFiles = Directory.EnumerateFiles(sFolder);
				foreach (string sFilename in oFiles)
				{
                    if (sFilter == "" || Path.GetFileName(sFilename).ToLower().Contains(sFilter.ToLower()))
					{
						// Files are enumerated by absolute path but read through App.DPFF by the
						// relative path.
						Stream aSrcStream = App.DPFF.ReadIsolatedStorageStream(sBaseDir + sSourceDir + Path.GetFileName(sFilename), true);
						if (aSrcStream != null && aSrcStream.Length > 0)
						{
							ZipArchiveEntry entry = archive.CreateEntry(sSourceDir + Path.GetFileName(sFilename));
							using (Stream aTrgStream = entry.Open())
							{
								await aSrcStream.CopyToAsync(aTrgStream);
								await aTrgStream.FlushAsync();
							}
							aSrcStream.Dispose();
							aSrcStream = null;
						}
					}
				}

				if (bWithSubfolders)
                {
					IEnumerable<string> oFolders = Directory.EnumerateDirectories(sFolder);
					foreach (string sSubFolder in oFolders)
					{
						await WriteZipHelper(sBaseDir, sSourceDir + Path.GetFileName(sSubFolder) + "/", archive, bWithSubfolders, sFilter);
					}
				}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
		}

		/// <summary>
		/// Creates or overwrites the target under the local folder and packs sSourceDir into it.
		/// The appended backslash lets the helper join base and subfolder names. The helper catches
		/// its own exceptions, so errors inside it do not change the result.
		/// </summary>
		public async Task<bool> WriteZip(string sSourceDir, string sTargetFilename, bool bWithSubfolders=true, string sFilter = "")
		{
			bool bRet = false;
			try
			{
					FileStream stream = File.Create(Path.Combine(m_sLocalFolder, sTargetFilename));
					if (stream != null)
					{
						using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update))
						{
							await WriteZipHelper(sSourceDir + "\\", "", archive, bWithSubfolders, sFilter);
							bRet = true;
						}
						stream = null;
					}
			}
			catch (Exception aEx)
			{
				App.HandleError(aEx);
			}
			return bRet;
		}
	}
}
