/*
 * Keeps a vocabulary list as a tree of root units holding word entries, plus a flat copy for a
 * list view in which an expanded root is followed by an IsFake placeholder row and its entries.
 * WritePKG saves the tree as a zip package in isolated storage: an icon, a JSON package.meta, and
 * two XML files that share one data pool but have item lists in opposite directions. ReadPKG
 * rebuilds the tree from the first XML file. Text import runs in stages: DoLoadData buffers a
 * tab-separated file, a yes/no box confirms, and its callback fills the tree and calls WritePKG.
 * Document pickers report back through OnActivityResultHandler by request code.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Newtonsoft.Json;
using VTA.Droid;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.CurrentActivity;

namespace VTA
{
    /// <summary>
    /// One instance tracks a single product at a time: its ProductID, the names and languages the
    /// page sets, the unit tree, and the pool and item lists that CreateXML rebuilds from the tree
    /// on every write.
    /// </summary>
    public class CVTA_UserWordsPageLogic : BindableObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Root units in display order; each root's Items hold its word entries. AddNewListObject
        /// derives new root IDs from the last element here, so the order matters.
        /// </summary>
        private ObservableRangeCollection<CUserWordsUnit> m_UnitListAll;
        /// <summary>
        /// Flat view list of roots, placeholder rows and the entries of expanded roots. It stays
        /// null until m_UnitListAllFlat is first read, and AddNewListObject and DeleteListObject
        /// use it directly, so that property must have been read before they touch it.
        /// </summary>
        private ObservableRangeCollection<CUserWordsUnit> m_UnitListFlat;
        /// <summary>
        /// Data pool rebuilt by CreateXML: every caption and text becomes one entry, and items
        /// refer to entries by their index written as a string.
        /// </summary>
        private CProductDatapool m_DP;
        private CProductMetadataBase m_MetaData;
        /// <summary>
        /// Items that ask for the source text and expect the target text; they are written to the
        /// _1 content file.
        /// </summary>
        private CProductItemList m_ItemList;
        /// <summary>
        /// The same items with source and target swapped; they are written to the _2 content file.
        /// </summary>
        private CProductItemList m_ItemList1;
        /// <summary>
        /// Package archive, open only during WritePKG or ReadPKG and null otherwise;
        /// WritePackageMeta, WriteProductIcon and WriteProductData need it open.
        /// </summary>
        private CZipReader m_aZip;
        /// <summary>
        /// Page that receives header fields and list refreshes during text import; it must be set
        /// before the import callback runs.
        /// </summary>
        public VTA_UserWordsPage aPage = null;
        /// <summary>
        /// Holds the bytes of the chosen import file between DoLoadData and the message box
        /// callback, which reads it only after the user answers Yes.
        /// </summary>
        private MemoryStream m_aStream;

        /// <summary>
        /// Exposes the root list. ReadPKG replaces the instance, so a reference taken before a read
        /// no longer sees the loaded units.
        /// </summary>
        public ObservableRangeCollection<CUserWordsUnit> UnitListAll
        {
            get { return m_UnitListAll; }
        }

        /// <summary>
        /// Empty until CreateNewProductID assigns a GUID or ReadPKG sets it; every package, icon
        /// and content file path is built from it.
        /// </summary>
        public string ProductID { get; set; }
        public string ProductName { get; set; }
        public string SourceLang { get; set; }
        public string TargetLang { get; set; }
        public string ProductImage { get; set; }
        /// <summary>
        /// Wrapper whose inner PackageMetaData member is serialized to package.meta;
        /// WritePackageMeta fills it and ReadPKG parses into it.
        /// </summary>
        public CPackageMeta PackageMetaData { get; set; }

        /// <summary>
        /// Read request code
        /// </summary>
        private int READ_REQUEST_CODE = 42;

        /// <summary>
        /// Write request code
        /// </summary>
        private int WRITE_REQUEST_CODE = 43;

        /// <summary>
        /// Creates every backing collection up front so later calls can add without null checks,
        /// except the flat list, which its property creates on first read.
        /// </summary>
        public CVTA_UserWordsPageLogic()
        {
            try
            {
                // An empty ID makes the first WritePKG generate a new one.
                ProductID = "";
                PackageMetaData = new CPackageMeta();

                m_DP = new CProductDatapool();
                m_DP.m_DataPool = new List<CProductDatapoolItem>();
                m_MetaData = new CProductMetadataBase();
                m_MetaData.m_Data = new CProductMetadata();
                m_ItemList = new CProductItemList();
                m_ItemList.m_ItemList = new ObservableCollection<CProductItemsListObj>();
                m_ItemList1 = new CProductItemList();
                m_ItemList1.m_ItemList = new ObservableCollection<CProductItemsListObj>();
                m_UnitListAll = new ObservableRangeCollection<CUserWordsUnit>();

                // The permission task is started but not awaited, so the constructor returns
                // before the user answers the prompt.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.R)
                {
                    var aPermissions = CrossPermissions.Current.RequestPermissionsAsync(
                           Permission.Storage);
                }
                else
                {
                    var aPermissions = CrossPermissions.Current.RequestPermissionsAsync(
                           Permission.Storage);
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// Finalizer that empties and drops each collection; any exception is swallowed, since one
        /// escaping a finalizer would end the process.
        /// </summary>
        ~CVTA_UserWordsPageLogic()
        {
            try
            {
                PackageMetaData = null;

                if (m_DP != null && m_DP.m_DataPool != null)
                {
                    m_DP.m_DataPool.Clear();
                }
                m_DP = null;
                if (m_MetaData != null)
                {
                    m_MetaData.m_Data = null;
                }
                m_MetaData = null;
                if (m_ItemList != null)
                {
                    if (m_ItemList.m_ItemList != null)
                    {
                        m_ItemList.m_ItemList.Clear();
                    }
                    m_ItemList.m_ItemList = null;
                }
                m_ItemList = null;
                if (m_ItemList1 != null)
                {
                    if (m_ItemList1.m_ItemList != null)
                    {
                        m_ItemList1.m_ItemList.Clear();
                    }
                    m_ItemList1.m_ItemList = null;
                }
                m_ItemList1 = null;
                if (m_UnitListAll != null)
                {
                    m_UnitListAll.Clear();
                }
                m_UnitListAll = null;
                // The flat list may still be null here if m_UnitListAllFlat was never read.
                if (m_UnitListFlat != null)
                {
                    m_UnitListFlat.Clear();
                }
                m_UnitListFlat = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Assigns an ID only when none is set, so a product loaded by ReadPKG or already written
        /// once keeps its ID and later writes go to the same package.
        /// </summary>
        public void CreateNewProductID()
        {
            if (String.IsNullOrEmpty(ProductID))
            {
                ProductID = Guid.NewGuid().ToString();
                // Makes sure the productdata folder exists before WritePKG opens the package file
                // inside it.
                App.DPFF.CheckIsolatedStorageDir(ProductID + "\\productdata");
            }
        }

        /// <summary>
        /// True for a null or empty root list; entries inside roots are not counted, so a list with
        /// one empty root is not empty.
        /// </summary>
        public bool IsUnitListEmpty()
        {
            return (m_UnitListAll == null || (m_UnitListAll != null && m_UnitListAll.Count == 0));
        }

        /// <summary>
        /// A null parent creates a root from sCaption and ignores the other texts; otherwise an
        /// entry built from sSource, sTarget and sContext is added under the root with the parent's
        /// ID, and sCaption is ignored.
        /// </summary>
        public void AddNewListObject(CUserWordsUnit aParent, string sCaption, string sSource, string sTarget, string sContext)
        {
            try
            {
                if (aParent == null)
                {
                    aParent = new CUserWordsUnit();
                    aParent.CaptionPlain = sCaption;
                    aParent.IsRoot = true;
                    // Root IDs are consecutive numbers stored as strings: with roots 0, 1 and 2
                    // the new one gets 3. Only the last root is read, so a non-numeric last ID
                    // makes Convert.ToInt32 throw and the root is not added.
                    aParent.ID = (m_UnitListAll.Count > 0 ? (Convert.ToInt32(m_UnitListAll.Last().ID) + 1).ToString() : "0");
                    m_UnitListAll.Add(aParent);
                }
                else
                {
                    CUserWordsUnit aNew = new CUserWordsUnit();
                    aNew.IsRoot = false;
                    aNew.SourceText = sSource;
                    aNew.TargetText = sTarget;
                    aNew.ContextText = sContext;
                    // Entries get GUID IDs, which keeps them apart from the numeric root IDs.
                    aNew.ID = Guid.NewGuid().ToString();

                    // The parent is looked up by ID, so any object carrying a root's ID works,
                    // including a placeholder row, which copies its root's ID.
                    CUserWordsUnit aParentLoc = m_UnitListAll.FirstOrDefault(x => x.ID == aParent.ID);
                    if (aParentLoc != null)
                    {
                        aParentLoc.Items.Add(aNew);
                        // The flat list is only updated when the root is shown and expanded; a
                        // collapsed root gets the entry when it is next expanded and
                        // m_UnitListAllFlat is read.
                        int nIndex = m_UnitListFlat.IndexOf(aParentLoc);
                        if (nIndex >= 0 && aParentLoc.IsExpanded)
                        {
                            // Skips the root row, its placeholder row and the entries already
                            // shown. Example: root at 4, placeholder at 5, entries at 6 and 7;
                            // after the add Items.Count is 3, so the new entry goes to 4 + 3 + 1 =
                            // 8, right after the last entry.
                            m_UnitListFlat.Insert(nIndex + aParentLoc.Items.Count + 1, aNew);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// With a parent, updates an entry's texts; without one, renames the root whose ID is sID.
        /// Lookups that find nothing leave everything unchanged.
        /// </summary>
        public void UpdateListObject(CUserWordsUnit aParent, string sID, string sCaption, string sSource, string sTarget, string sContext)
        {
            try
            {
                CUserWordsUnit aChild = null;
                if (aParent != null)
                {
                    // Finds the root that has a child whose ID equals aParent.ID, then looks for
                    // sID among that root's children, so aParent must carry the ID of an entry in
                    // the same root.
                    CUserWordsUnit aParentLoc = m_UnitListAll.FirstOrDefault(x => x.Items != null && x.Items.FirstOrDefault(y => y.ID == aParent.ID) != null);
                    if (aParentLoc != null)
                    {
                        aChild = aParentLoc.Items.FirstOrDefault(y => y.ID == sID);
                        if (aChild != null)
                        {
                            aChild.SourceText = sSource;
                            aChild.TargetText = sTarget;
                            aChild.ContextText = sContext;
                            // Only DoUpdate is set here; the flat list is not changed, since it
                            // holds these same objects.
                            aChild.DoUpdate = true;
                        }
                    }
                }
                else
                {
                    aChild = m_UnitListAll.FirstOrDefault(x => x.ID == sID);
                    if (aChild != null)
                    {
                        aChild.CaptionPlain = sCaption;
                        aChild.DoUpdate = true;
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// bIsVocab selects whether sID names an entry or a root. Entries are removed from the flat
        /// list and from their root; roots are removed together with their entries and placeholder
        /// row. Unknown IDs change nothing.
        /// </summary>
        public void DeleteListObject(bool bIsVocab, string sID)
        {
            try
            {
                CUserWordsUnit aItem = null;

                if (bIsVocab)
                {
                    CUserWordsUnit aParent = m_UnitListAll.FirstOrDefault(x => x.Items != null && x.Items.FirstOrDefault(y => y.ID == sID) != null);
                    if (aParent != null)
                    {
                        // The entry leaves the flat list first, while it can still be found
                        // through its root.
                        m_UnitListFlat.Remove(aParent.Items.FirstOrDefault(y => y.ID == sID));
                        aParent.Items.Remove(aParent.Items.FirstOrDefault(y => y.ID == sID));
                        aParent.DoUpdate = true;
                    }
                }
                else
                {
                    aItem = m_UnitListAll.FirstOrDefault(x => x.ID == sID);
                    if (aItem != null)
                    {
                        // Entries leave the flat list before the root is located, so that the
                        // placeholder row, if any, sits directly after the root.
                        for (int i = 0; i < aItem.Items.Count; i++)
                        {
                            m_UnitListFlat.Remove(aItem.Items[i]);
                        }
                        aItem.Items.Clear();

                        int nFlatIndex = m_UnitListFlat.IndexOf(aItem);
                        // Bounds are checked before looking at the next row: a root at the end of
                        // the flat list has no placeholder after it.
                        if (nFlatIndex >= 0 && nFlatIndex + 1 < m_UnitListFlat.Count && m_UnitListFlat[nFlatIndex + 1].IsFake)
                        {
                            m_UnitListFlat.RemoveAt(nFlatIndex + 1);
                        }
                        m_UnitListFlat.Remove(aItem);
                        m_UnitListAll.Remove(aItem);
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// Brings the flat list in line with the tree by inserting and removing rows instead of
        /// rebuilding it, and returns that same instance, so bound views see only the changes. Each
        /// read mutates the list; after an error it returns null.
        /// </summary>
        public ObservableRangeCollection<CUserWordsUnit> m_UnitListAllFlat
        {
            get
            {
                try
                {
                    // Scratch list, reused for each root, of entries to insert or remove in one
                    // range call.
                    ObservableRangeCollection<CUserWordsUnit> FlatList = new ObservableRangeCollection<CUserWordsUnit>();
                    if (m_UnitListFlat == null)
                    {
                        m_UnitListFlat = new ObservableRangeCollection<CUserWordsUnit>();
                    }
                    // Trace: roots A (expanded, entries a1 and a2) and B (collapsed) on an empty
                    // flat list give A, placeholder, a1, a2, B; collapsing A and reading again
                    // removes the placeholder, a1 and a2, leaving A, B.
                    for (int i = 0; i < m_UnitListAll.Count; i++)
                    {
                        FlatList.Clear();
                        // Roots not yet shown are appended; roots already present keep their
                        // position.
                        int nIndex = m_UnitListFlat.IndexOf(m_UnitListAll[i]);
                        if (nIndex < 0)
                        {
                            m_UnitListFlat.Add(m_UnitListAll[i]);
                            nIndex = m_UnitListFlat.Count - 1;
                        }
                        // When the root is the last row nothing follows it, so insertions become
                        // appends and a collapsed last root needs no cleanup.
                        bool bIsLast = nIndex == m_UnitListFlat.Count - 1;
                        if (m_UnitListAll[i].IsExpanded)
                        {
                            // The placeholder shares its root's ID so AddNewListObject can find
                            // the root from it; it takes its caption from the resource
                            // VTA_UserWordsPage_LabelAddWord and copies the root's selection state
                            // when created.
                            CUserWordsUnit aFake = new CUserWordsUnit
                            {
                                ID = m_UnitListAll[i].ID,
                                CaptionPlain = App.GetResString("VTA_UserWordsPage_LabelAddWord", true),
                                IsFake = true,
                                IsSelected = m_UnitListAll[i].IsSelected
                            };
                            if (!bIsLast)
                            {
                                // A placeholder is inserted only if the next row is not one
                                // already, so repeated reads do not stack placeholders.
                                if (!m_UnitListFlat[nIndex + 1].IsFake)
                                {
                                    m_UnitListFlat.Insert(nIndex + 1, aFake);
                                }
                            }
                            else
                            {
                                m_UnitListFlat.Add(aFake);
                            }

                            for (int j = 0; j < m_UnitListAll[i].Items.Count; j++)
                            {
                                // Only entries not yet in the flat list are collected, so repeated
                                // reads add nothing twice.
                                if (m_UnitListFlat.IndexOf(m_UnitListAll[i].Items[j]) < 0)
                                {
                                    FlatList.Add(m_UnitListAll[i].Items[j]);
                                }
                            }
                            if (FlatList.Count > 0)
                            {
                                if (!bIsLast)
                                {
                                    // Index nIndex + 2 is just past the root and its placeholder,
                                    // so missing entries go in front of any entries already shown.
                                    m_UnitListFlat.InsertRange(FlatList, nIndex + 2, true);
                                }
                                else
                                {
                                    m_UnitListFlat.AddRange(FlatList, true);
                                }
                            }
                        }
                        else if (!bIsLast)
                        {
                            // A collapsed root loses its placeholder and every shown entry;
                            // bIsLast being false guarantees a next row exists.
                            if (m_UnitListFlat[nIndex + 1].IsFake)
                            {
                                m_UnitListFlat.RemoveAt(nIndex + 1);
                            }
                            for (int j = 0; j < m_UnitListAll[i].Items.Count; j++)
                            {
                                if (m_UnitListFlat.IndexOf(m_UnitListAll[i].Items[j]) >= 0)
                                {
                                    FlatList.Add(m_UnitListAll[i].Items[j]);
                                }
                            }
                            if (FlatList.Count > 0)
                            {
                                m_UnitListFlat.RemoveRange(FlatList, true);
                            }
                        }
                    }
                    FlatList.Clear();
                    FlatList = null;

                    // Returns the live field, not a copy, so callers that clear it clear the view
                    // list itself.
                    return m_UnitListFlat;
                }
                catch (Exception exp)
                {
                    App.HandleError(exp);
                }
                return null;
            }
        }


        /// <summary>
        /// Empties only the root list; the flat list keeps its rows.
        /// </summary>
        public void ClearAll()
        {
            if (m_UnitListAll != null)
            {
                m_UnitListAll.Clear();
            }
        }

        /// <summary>
        /// Returns the first root whose caption matches exactly, case included, or null; the text
        /// import uses it to group rows into roots.
        /// </summary>
        public CUserWordsUnit ExistsUnit(string sName)
        {
            if (m_UnitListAll != null)
            {
                return m_UnitListAll.FirstOrDefault(x => x.CaptionPlain == sName);
            }
            return null;
        }

        /// <summary>
        /// Fills the package metadata and stores it as package.meta. It reads the item count, so
        /// CreateXML must have run first, and it creates the SecurityInfo entries that
        /// WriteProductData later fills.
        /// </summary>
        public async Task WritePackageMeta()
        {
            try
            {
                if (PackageMetaData != null && PackageMetaData.PackageMetaData != null)
                {
                    PackageMetaData.PackageMetaData.sAppVersion = "0.7";
                    PackageMetaData.PackageMetaData.sProductVersion = "0.7";
                    PackageMetaData.PackageMetaData.sProductName = ProductName;
                    PackageMetaData.PackageMetaData.sProductID = ProductID;
                    PackageMetaData.PackageMetaData.sProductImage = "assets/picture/Icon.png";
                    PackageMetaData.PackageMetaData.sCardsCount = m_ItemList.m_ItemList.Count.ToString();
                    PackageMetaData.PackageMetaData.sPicturePath = "assets/picture";
                    PackageMetaData.PackageMetaData.sAudioPath = "assets/audio";
                    PackageMetaData.PackageMetaData.sPrimaryTargetLocale = TargetLang;
                    PackageMetaData.PackageMetaData.sIsVBTA = "-1";
                    // The Products list is replaced on every write: the first entry points to the
                    // _1 file in the source-to-target direction, the second to the _2 file with
                    // the languages swapped, matching m_ItemList and m_ItemList1.
                    PackageMetaData.PackageMetaData.Products = new ObservableCollection<CPackageMetaContent>();
                    CPackageMetaContent aContent = new CPackageMetaContent();
                    aContent.nGameOn = 0;
                    aContent.sContentFile = "assets/meta/" + ProductID + "_1.xml";
                    aContent.sCustomLangSourceID = SourceLang;
                    aContent.sCustomLangTargetID = TargetLang;
                    aContent.sLangSourceID = SourceLang;
                    aContent.sLangTargetID = TargetLang;
                    PackageMetaData.PackageMetaData.Products.Add(aContent);
                    aContent = new CPackageMetaContent();
                    aContent.nGameOn = 0;
                    aContent.sContentFile = "assets/meta/" + ProductID + "_2.xml";
                    aContent.sLangSourceID = TargetLang;
                    aContent.sLangTargetID = SourceLang;
                    aContent.sCustomLangSourceID = TargetLang;
                    aContent.sCustomLangTargetID = SourceLang;
                    PackageMetaData.PackageMetaData.Products.Add(aContent);

                    // SecurityInfo gets exactly two blank entries when it is missing;
                    // WriteProductData indexes 0 and 1 and would throw with fewer.
                    if (PackageMetaData.PackageMetaData.SecurityInfo == null)
                    {
                        PackageMetaData.PackageMetaData.SecurityInfo = new ObservableCollection<CPackageMetaSecurityInfo>();
                        PackageMetaData.PackageMetaData.SecurityInfo.Add(new CPackageMetaSecurityInfo());
                        PackageMetaData.PackageMetaData.SecurityInfo.Add(new CPackageMetaSecurityInfo());
                    }

                    // The JSON is UTF-8 encoded and passed through EncryptDecrypt with true before
                    // it is stored.
                    string sJsonCntnt = JsonConvert.SerializeObject(PackageMetaData.PackageMetaData);
                    MemoryStream aStreamJson = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sJsonCntnt));
                    Stream aStrmJsonCntnt = App.DPFF.EncryptDecrypt(true, aStreamJson);

                    // An existing entry is updated in place; only when that update returns false
                    // is a new entry written. WriteProductIcon and WriteProductData store their
                    // entries the same way.
                    if (!m_aZip.UpdateStreamInZip("package.meta", aStrmJsonCntnt))
                    {
                        await m_aZip.WriteStreamToZip("package.meta", aStrmJsonCntnt);
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// Copies the image at ProductImage into the package and into isolated storage under the
        /// product's folder. Any exception is swallowed, so a missing image does not stop WritePKG;
        /// the message is only kept in a local.
        /// </summary>
        public async Task WriteProductIcon()
        {
            try
            {
                // The image path lands in sProductDescription before WritePackageMeta serializes
                // the metadata.
                PackageMetaData.PackageMetaData.sProductDescription = ProductImage;
                Stream aStream = App.DPFF.ReadFile(ProductImage);
                if (!m_aZip.UpdateStreamInZip("assets\\picture\\Icon.png", aStream))
                {
                    await m_aZip.WriteStreamToZip("assets\\picture\\Icon.png", aStream);
                }
                // Rewinds the stream so the second copy starts at the first byte wherever the zip
                // write left it.
                aStream.Position = 0;
                App.DPFF.WriteIsolatedStorageStream(ProductID + "\\" + ProductID + ".png", aStream, true);
            }
            catch (Exception exp)
            {
                string sEx = exp.Message;
            }
        }

        /// <summary>
        /// Appends pool entries for one word entry and its root and adds one item to each
        /// direction's list. Pool indexes are recorded on the units and stored in the items as
        /// strings, which ReadPKG resolves back to texts.
        /// </summary>
        private void HandleObj(CUserWordsUnit aObjLoc, CUserWordsUnit aObjParent)
        {
            CProductDatapoolItem aDPItem = null;
            CProductItemsListObj aItem = null;

            // Display below zero, as reset by CreateXML, means the root's caption is not pooled
            // yet; it is added once, before the root's first entry, and later entries reuse its
            // index.
            if (aObjParent.Display < 0)
            {
                aDPItem = new CProductDatapoolItem();
                aDPItem.sText = aObjParent.CaptionPlain;
                m_DP.m_DataPool.Add(aDPItem);
                aObjParent.Display = m_DP.m_DataPool.Count - 1;
            }

            // Each entry then adds three pool entries in order: source text, target text with
            // picture and audio, and context text. Example: a root with two entries yields caption
            // 0; source 1, target 2, context 3; source 4, target 5, context 6.
            aDPItem = new CProductDatapoolItem();
            aDPItem.sText = aObjLoc.SourceText;
            m_DP.m_DataPool.Add(aDPItem);
            aObjLoc.Source = m_DP.m_DataPool.Count - 1;

            aDPItem = new CProductDatapoolItem();
            aDPItem.sText = aObjLoc.TargetText;
            aDPItem.sPicture = aObjLoc.ImageText;
            aDPItem.sAudio = aObjLoc.AudioText;
            m_DP.m_DataPool.Add(aDPItem);
            // Image and Target share one pool index, because picture and audio are stored on the
            // target's pool entry.
            aObjLoc.Image = m_DP.m_DataPool.Count - 1;
            aObjLoc.Target = m_DP.m_DataPool.Count - 1;

            aDPItem = new CProductDatapoolItem();
            aDPItem.sText = aObjLoc.ContextText;
            m_DP.m_DataPool.Add(aDPItem);
            aObjLoc.Context = m_DP.m_DataPool.Count - 1;

            aItem = new CProductItemsListObj();
            aItem.sID = aObjLoc.ID;
            aItem.m_Occurences = new ObservableCollection<CProductItemsOccurrence>();
            // The occurrence links the item to its root by root ID and caption index; ReadPKG
            // groups items into roots by that ID.
            aItem.m_Occurences.Add(new CProductItemsOccurrence { m_Unit = new CProductItemOccurrenceObject { sNumber = aObjParent.ID, sDisplay = aObjParent.Display.ToString() } });
            aItem.m_Source = new CProductItemSourceObject();
            aItem.m_Source.sWord = new CProductItemWordObject { sWordOrStimulus = aObjLoc.Source.ToString() };
            aItem.m_Target = new CProductItemTargetObject();
            aItem.m_Target.m_CorrectAnswers = new ObservableCollection<CProductItemWordObject>();
            aItem.m_Target.m_CorrectAnswers.Add(new CProductItemWordObject { sWordOrStimulus = aObjLoc.Target.ToString() });
            aItem.m_Source.m_ExtentedInfo = new ObservableCollection<CProductItemWordObject>();
            aItem.m_Source.m_ExtentedInfo.Add(new CProductItemWordObject { sWordOrStimulus = aObjLoc.Context.ToString() });
            m_ItemList.m_ItemList.Add(aItem);

            // The reverse item keeps the same ID and context but swaps stimulus and answer: for
            // the first entry above the stimulus is 2 and the answer 1.
            aItem = new CProductItemsListObj();
            aItem.sID = aObjLoc.ID;
            aItem.m_Occurences = new ObservableCollection<CProductItemsOccurrence>();
            aItem.m_Occurences.Add(new CProductItemsOccurrence { m_Unit = new CProductItemOccurrenceObject { sNumber = aObjParent.ID, sDisplay = aObjParent.Display.ToString() } });
            aItem.m_Source = new CProductItemSourceObject();
            aItem.m_Source.sWord = new CProductItemWordObject { sWordOrStimulus = aObjLoc.Target.ToString() };
            aItem.m_Target = new CProductItemTargetObject();
            aItem.m_Target.m_CorrectAnswers = new ObservableCollection<CProductItemWordObject>();
            aItem.m_Target.m_CorrectAnswers.Add(new CProductItemWordObject { sWordOrStimulus = aObjLoc.Source.ToString() });
            aItem.m_Source.m_ExtentedInfo = new ObservableCollection<CProductItemWordObject>();
            aItem.m_Source.m_ExtentedInfo.Add(new CProductItemWordObject { sWordOrStimulus = aObjLoc.Context.ToString() });
            m_ItemList1.m_ItemList.Add(aItem);
        }

        /// <summary>
        /// Rebuilds the pool and both item lists from the tree and sets the metadata fields. Roots
        /// without entries add nothing, so they are not part of the written package. Exceptions are
        /// swallowed.
        /// </summary>
        public void CreateXML()
        {
            try
            {
                CUserWordsUnit aObj = null;
                // Clearing first keeps repeated writes from appending to the previous run's pool
                // and items.
                m_DP.m_DataPool.Clear();
                m_ItemList.m_ItemList.Clear();
                m_ItemList1.m_ItemList.Clear();

                for (int i = 0; i < m_UnitListAll.Count; i++)
                {
                    aObj = m_UnitListAll[i];
                    // Resetting Display marks each root's caption as not pooled, which HandleObj
                    // checks.
                    aObj.Display = -1;
                    for (int j = 0; j < aObj.Items.Count; j++)
                    {
                        HandleObj(aObj.Items[j], aObj);
                    }
                }
                m_MetaData.m_Data.sProductName = ProductName;
                m_MetaData.m_Data.sSecondLevel = "none";
                m_MetaData.m_Data.sSourceLang = SourceLang;
                m_MetaData.m_Data.sTargetLang = TargetLang;
            }
            catch (Exception exp)
            {
                string sEx = exp.Message;
            }
        }

        /// <summary>
        /// Escapes the five XML special characters. The ampersand goes first so the ampersands of
        /// entities added later are not escaped again: a&lt;b &amp; c becomes a&amp;lt;b &amp;amp;
        /// c. Callers only pass non-empty strings.
        /// </summary>
        private string HTMLEscape(string sText)
        {
            string sRet = sText;
            sRet = sRet.Replace("&", "&amp;");
            sRet = sRet.Replace("<", "&lt;");
            sRet = sRet.Replace(">", "&gt;");
            sRet = sRet.Replace("\"", "&quot;");
            sRet = sRet.Replace("'", "&apos;");
            return sRet;
        }

        /// <summary>
        /// Builds the two XML content files by hand and stores them in the package. Both share the
        /// declaration, the data pool and the metadata, and differ only in the item list:
        /// m_ItemList for _1 and m_ItemList1 for _2. WritePackageMeta must have run, since the
        /// SecurityInfo entries are filled here.
        /// </summary>
        public async Task WriteProductData(bool bPrimary = true)
        {
            try
            {
                MemoryStream aStream = new MemoryStream();
                XmlSerializer aXmlSerializer = null;
                string sAll = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                sAll += "<vocabTest>";
                string sDP = "";
                string sItems = "";
                string sItems1 = "";
                string sMeta = "";
                string sUnit = "";
                string sPage = "";
                string sUnitNodes = "";
                CProductDatapoolItem aDP;
                string sCntnt = "";

                // Tag bytes are encoded once and written around each field.
                byte[] bDatasetOn = System.Text.Encoding.UTF8.GetBytes("<dataset><item>");
                byte[] bDatasetOff = System.Text.Encoding.UTF8.GetBytes("</item></dataset>");
                byte[] bDatasetTextOn = System.Text.Encoding.UTF8.GetBytes("<text>");
                byte[] bDatasetTextOff = System.Text.Encoding.UTF8.GetBytes("</text>");
                byte[] bDatasetPicOn = System.Text.Encoding.UTF8.GetBytes("<picture>");
                byte[] bDatasetPicOff = System.Text.Encoding.UTF8.GetBytes("</picture>");
                byte[] bDatasetAudioOn = System.Text.Encoding.UTF8.GetBytes("<audio>");
                byte[] bDatasetAudioOff = System.Text.Encoding.UTF8.GetBytes("</audio>");
                byte[] bDatasetVideoOn = System.Text.Encoding.UTF8.GetBytes("<video>");
                byte[] bDatasetVideoOff = System.Text.Encoding.UTF8.GetBytes("</video>");
                byte[] bDatasetPhonOn = System.Text.Encoding.UTF8.GetBytes("<phon>");
                byte[] bDatasetPhonOff = System.Text.Encoding.UTF8.GetBytes("</phon>");
                byte[] bDatasetBaseEntryOn = System.Text.Encoding.UTF8.GetBytes("<baseEntry>");
                byte[] bDatasetBaseEntryOff = System.Text.Encoding.UTF8.GetBytes("</baseEntry>");
                byte[] bDatasetSearchKeyOn = System.Text.Encoding.UTF8.GetBytes("<searchkey>");
                byte[] bDatasetSearchKeyOff = System.Text.Encoding.UTF8.GetBytes("</searchkey>");
                byte[] bDatasetSortKeyOn = System.Text.Encoding.UTF8.GetBytes("<sortkey>");
                byte[] bDatasetSortKeyOff = System.Text.Encoding.UTF8.GetBytes("</sortkey>");
                
                aStream.Position = 0;
                sDP = "<datapool>";
                // Each pool entry becomes a dataset/item element holding a child only for each
                // non-empty field, in a fixed order: text, picture, audio, video, phon, baseEntry,
                // searchkey, sortkey. Entries keep their pool order, since items refer to them by
                // position.
                for (int i = 0; i < m_DP.m_DataPool.Count; i++)
                {
                    aDP = m_DP.m_DataPool[i];
                    aStream.Write(bDatasetOn, 0, bDatasetOn.Length);

                    if (!String.IsNullOrEmpty(aDP.sText))
                    {
                        aStream.Write(bDatasetTextOn, 0, bDatasetTextOn.Length);
                        byte[] bDatasetText = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sText));
                        aStream.Write(bDatasetText, 0, bDatasetText.Length);
                        aStream.Write(bDatasetTextOff, 0, bDatasetTextOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sPicture))
                    {
                        aStream.Write(bDatasetPicOn, 0, bDatasetPicOn.Length);
                        byte[] bDatasetPicture = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sPicture));
                        aStream.Write(bDatasetPicture, 0, bDatasetPicture.Length);
                        aStream.Write(bDatasetPicOff, 0, bDatasetPicOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sAudio))
                    {
                        aStream.Write(bDatasetAudioOn, 0, bDatasetAudioOn.Length);
                        byte[] bDatasetAudio = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sAudio));
                        aStream.Write(bDatasetAudio, 0, bDatasetAudio.Length);
                        aStream.Write(bDatasetAudioOff, 0, bDatasetAudioOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sVideo))
                    {
                        aStream.Write(bDatasetVideoOn, 0, bDatasetVideoOn.Length);
                        byte[] bDatasetVideo = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sVideo));
                        aStream.Write(bDatasetVideo, 0, bDatasetVideo.Length);
                        aStream.Write(bDatasetVideoOff, 0, bDatasetVideoOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sPhon))
                    {
                        aStream.Write(bDatasetPhonOn, 0, bDatasetPhonOn.Length);
                        byte[] bDatasetPhon = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sPhon));
                        aStream.Write(bDatasetPhon, 0, bDatasetPhon.Length);
                        aStream.Write(bDatasetPhonOff, 0, bDatasetPhonOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sBaseEntry))
                    {
                        aStream.Write(bDatasetBaseEntryOn, 0, bDatasetBaseEntryOn.Length);
                        byte[] bDatasetBaseEntry = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sBaseEntry));
                        aStream.Write(bDatasetBaseEntry, 0, bDatasetBaseEntry.Length);
                        aStream.Write(bDatasetBaseEntryOff, 0, bDatasetBaseEntryOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sSearchKey))
                    {
                        aStream.Write(bDatasetSearchKeyOn, 0, bDatasetSearchKeyOn.Length);
                        byte[] bDatasetSearchKey = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sSearchKey));
                        aStream.Write(bDatasetSearchKey, 0, bDatasetSearchKey.Length);
                        aStream.Write(bDatasetSearchKeyOff, 0, bDatasetSearchKeyOff.Length);
                    }
                    if (!String.IsNullOrEmpty(aDP.sSortKey))
                    {
                        aStream.Write(bDatasetSortKeyOn, 0, bDatasetSortKeyOn.Length);
                        byte[] bDatasetSortKey = System.Text.Encoding.UTF8.GetBytes(HTMLEscape(aDP.sSortKey));
                        aStream.Write(bDatasetSortKey, 0, bDatasetSortKey.Length);
                        aStream.Write(bDatasetSortKeyOff, 0, bDatasetSortKeyOff.Length);
                    }

                    aStream.Write(bDatasetOff, 0, bDatasetOff.Length);
                }
                // Rewinds and reads the bytes back as text so they can be placed between the
                // datapool tags.
                aStream.Position = 0;
                using (StreamReader aReader = new StreamReader(aStream))
                {
                    sCntnt = aReader.ReadToEnd();
                }
                sDP = sDP + sCntnt + "</datapool>";

                aStream = new MemoryStream();
                // One serializer handles both item lists, as they share a type.
                aXmlSerializer = new XmlSerializer(typeof(CProductItemList));
                if (aXmlSerializer != null)
                {
                    aXmlSerializer.Serialize(aStream, m_ItemList);
                    aStream.Position = 0;
                    sItems = System.Text.Encoding.UTF8.GetString(aStream.ToArray(), (int)aStream.Position, (int)aStream.Length);
                    // Everything before the items element, such as the declaration, is cut off.
                    // The three checks cover the open tag and both self-closing forms an empty
                    // list can take, and the closing </vocabTest> is dropped so the fragment can
                    // be embedded.
                    if (sItems.IndexOf("<items>") > -1)
                    {
                        sItems = sItems.Remove(0, sItems.IndexOf("<items>"));
                    }
                    else if (sItems.IndexOf("<items/>") > -1)
                    {
                        sItems = sItems.Remove(0, sItems.IndexOf("<items/>"));
                    }
                    else if (sItems.IndexOf("<items />") > -1)
                    {
                        sItems = sItems.Remove(0, sItems.IndexOf("<items />"));
                    }
                    sItems = sItems.Replace("</vocabTest>", "");
                    // Truncating the stream before the second Serialize keeps the first list's
                    // bytes out of the result.
                    aStream.SetLength(0);

                    aXmlSerializer.Serialize(aStream, m_ItemList1);
                    aStream.Position = 0;
                    sItems1 = System.Text.Encoding.UTF8.GetString(aStream.ToArray(), (int)aStream.Position, (int)aStream.Length);
                    if (sItems1.IndexOf("<items>") > -1)
                    {
                        sItems1 = sItems1.Remove(0, sItems1.IndexOf("<items>"));
                    }
                    else if (sItems1.IndexOf("<items/>") > -1)
                    {
                        sItems1 = sItems1.Remove(0, sItems1.IndexOf("<items/>"));
                    }
                    else if (sItems1.IndexOf("<items />") > -1)
                    {
                        sItems1 = sItems1.Remove(0, sItems1.IndexOf("<items />"));
                    }
                    sItems1 = sItems1.Replace("</vocabTest>", "");

                    aXmlSerializer = null;
                }

                aStream.SetLength(0);
                aXmlSerializer = new XmlSerializer(typeof(CProductMetadataBase));
                if (aXmlSerializer != null)
                {
                    aXmlSerializer.Serialize(aStream, m_MetaData);
                    aStream.Position = 0;
                    sMeta = System.Text.Encoding.UTF8.GetString(aStream.ToArray(), (int)aStream.Position, (int)aStream.Length);
                    // Unlike the item lists there is no fallback: output without <metadata> gives
                    // IndexOf -1, Remove throws, and the method ends in the catch before anything
                    // is stored.
                    sMeta = sMeta.Remove(0, sMeta.IndexOf("<metadata>"));
                    sMeta = sMeta.Replace("</vocabTest>", "");
                    aXmlSerializer = null;
                }

                // Keeps a copy of the bare header so the second document starts from the same
                // prefix.
                string sAll1 = sAll;
                sAll += sDP + sItems + sMeta + sUnit + sPage + sUnitNodes + "</vocabTest>";
                // Item counts come from the lists just serialized; sPictureCount is set to 1 for
                // both.
                PackageMetaData.PackageMetaData.SecurityInfo[0].sItemCount = m_ItemList.m_ItemList.Count.ToString();
                PackageMetaData.PackageMetaData.SecurityInfo[0].sPictureCount = "1";
                PackageMetaData.PackageMetaData.SecurityInfo[1].sItemCount = m_ItemList1.m_ItemList.Count.ToString();
                PackageMetaData.PackageMetaData.SecurityInfo[1].sPictureCount = "1";

                // The _1 document is stored as plain UTF-8 bytes, and sXMLSize records that byte
                // count.
                aStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sAll));
                if (!m_aZip.UpdateStreamInZip("assets/meta/" + ProductID + "_1.xml", aStream))
                {
                    await m_aZip.WriteStreamToZip("assets/meta/" + ProductID + "_1.xml", aStream);
                }
                PackageMetaData.PackageMetaData.SecurityInfo[0].sXMLSize = aStream.Length.ToString();

                // The _2 document repeats the same pool and metadata with the reversed item list.
                sAll1 = sAll1 + sDP + sItems1 + sMeta + sUnit + sPage + sUnitNodes + "</vocabTest>";
                aStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sAll1));
                if (!m_aZip.UpdateStreamInZip("assets/meta/" + ProductID + "_2.xml", aStream))
                {
                    await m_aZip.WriteStreamToZip("assets/meta/" + ProductID + "_2.xml", aStream);
                }
                PackageMetaData.PackageMetaData.SecurityInfo[1].sXMLSize = aStream.Length.ToString();
                aStream = null;
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// Saves the tree as a package and registers it. The order is required: the ID must exist
        /// before paths are built, CreateXML must precede WritePackageMeta for the item count, and
        /// WritePackageMeta must precede WriteProductData for the SecurityInfo entries. Returns
        /// false only when a step here throws; the write helpers catch their own exceptions, so
        /// their failures do not change the result.
        /// </summary>
        public async Task<bool> WritePKG()
        {
            bool bRet = false;
            
            try
            {
                CreateNewProductID();

                m_aZip = new CZipReader();
                // An existing package is opened for update so its entries are replaced; otherwise
                // a new archive is created.
                if (App.DPFF.ExistsIsolatedStorageFile(ProductID + "\\productdata\\" + ProductID + ".pkg"))
                {
                    m_aZip.OpenPermanentZipFile(ProductID + "\\productdata\\" + ProductID + ".pkg", ZipArchiveMode.Update);
                }
                else
                {
                    m_aZip.OpenPermanentZipFile(ProductID + "\\productdata\\" + ProductID + ".pkg", ZipArchiveMode.Create);
                }

                await WriteProductIcon();
                CreateXML();

                await WritePackageMeta();

                await WriteProductData();

                // The archive is closed before the product is registered, and the field is reset
                // so any later write needs a fresh open.
                m_aZip.Close();
                m_aZip = null;

                // Registers the metadata and package path with the installed products and saves
                // that list to packages.json.
                App.DataProvider.InstalledProducts.AddProduct(PackageMetaData.PackageMetaData, ProductID + "\\" + ProductID + ".pkg", false);
                App.DataProvider.InstalledProducts.WriteFile("packages.json", true);

                bRet = true;
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }

            return bRet;
        }



        /// <summary>
        /// Loads a package's first content file into the tree. The root list is not cleared first,
        /// so items whose root ID already exists join that root. Nothing changes if package.meta
        /// cannot be parsed.
        /// </summary>
        public void ReadPKG(string sProductID)
        {
            try
            {
                ProductID = sProductID;
                CXMLProductReader aReader = new CXMLProductReader();
                m_aZip = new CZipReader();
                // Opens read-only at the same path WritePKG writes to.
                m_aZip.OpenPermanentZipFile(ProductID + "\\productdata\\" + ProductID + ".pkg", ZipArchiveMode.Read);
                Stream aStream = m_aZip.ReadStreamFromZip("package.meta");
                if (PackageMetaData.ReadStream(aStream))
                {
                    // Products[0] is the source-to-target file, so Source and Target come back in
                    // their original direction.
                    aStream = m_aZip.ReadStreamFromZip(PackageMetaData.PackageMetaData.Products[0].sContentFile);
                    Stream aStrmXMLSP = null;
                    // When IsEncrypted reports true the stream goes through EncryptDecrypt with
                    // false and the original is disposed; otherwise it is read as is.
                    if (App.DPFF.IsEncrypted(aStream))
                    {
                        aStrmXMLSP = App.DPFF.EncryptDecrypt(false, aStream);
                        aStream.Dispose();
                        aStream = null;
                    }
                    else
                    {
                        aStrmXMLSP = aStream;
                    }
                    using (StreamReader myTextReader = new StreamReader(aStrmXMLSP, System.Text.Encoding.UTF8))
                    {
                        aReader.DataToParse = myTextReader.ReadToEnd();
                        aReader.ParseDataPool();
                        aReader.ParseMetaData();
                        aReader.ParseItemData();
                    }
                    CProductItemsListObj aItem = null;
                    CUserWordsUnit aParentItem = null;
                    CUserWordsUnit aChildItem = null;
                    // Each item adds one entry. A root is created the first time its ID appears,
                    // with its caption taken from the pool entry at the occurrence's display
                    // index.
                    for (int i = 0; i < aReader.ProductItems.m_ItemList.Count; i++)
                    {
                        aItem = aReader.ProductItems.m_ItemList[i];
                        aParentItem = m_UnitListAll.FirstOrDefault(x => x.ID == aItem.m_Occurences[0].m_Unit.sNumber);
                        if (aParentItem == null)
                        {
                            aParentItem = new CUserWordsUnit
                            {
                                ID = aItem.m_Occurences[0].m_Unit.sNumber,
                                IsRoot = true,
                                CaptionPlain = aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Occurences[0].m_Unit.sDisplay)].sText
                            };
                            m_UnitListAll.Add(aParentItem);
                        }
                        // Indexes mirror HandleObj: source text from the stimulus index; target
                        // text, picture and audio from the answer index, which is one shared
                        // entry; context from the first extended info. Example: stimulus 1, answer
                        // 2, extended 3 read pool entries 1, 2 and 3.
                        aChildItem = new CUserWordsUnit
                        {
                            ID = aItem.sID,
                            SourceText = aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Source.sWord.sWordOrStimulus)].sText,
                            TargetText = aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sText,
                            ImageText = aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sPicture,
                            AudioText = aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Target.m_CorrectAnswers[0].sWordOrStimulus)].sAudio,
                            ContextText = aReader.DataPool.m_DataPool[Convert.ToInt32(aItem.m_Source.m_ExtentedInfo[0].sWordOrStimulus)].sText
                        };
                        aParentItem.Items.Add(aChildItem);
                    }

                    ObservableRangeCollection<CUserWordsUnit> m_UnitListAllOrdered = new ObservableRangeCollection<CUserWordsUnit>();
                    // Sorting by ID length and then by text puts numeric IDs in numeric order, so
                    // 2 comes before 10 and the last root has the highest number, which
                    // AddNewListObject's next-ID rule reads. The result is a new list instance
                    // replacing the field.
                    m_UnitListAllOrdered.AddRange(m_UnitListAll.OrderBy(x => x.ID.Length).ThenBy(x => x.ID), true);
                    m_UnitListAll = m_UnitListAllOrdered;
                    aReader.Clear();
                    aReader = null;
                }
                m_aZip.Close();
                m_aZip = null;
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }


        /// <summary>
        /// With no file, opens the read picker, whose result calls this method again with the
        /// chosen path. With a path ending in .txt, in any letter case, reads the whole file into
        /// m_aStream and asks the user to confirm; the import itself happens in
        /// HandleLoadData_MsgBoxCallback. Other extensions do nothing.
        /// </summary>
        public async Task DoLoadData(string sFile = "")
        {
            try
            {
                string sDest = App.DPFF.GetExportPath();
                byte[] bStream = null;
                bool bReaded = false;
                if (sFile == "")
                {
                    ShowFileChooser(false);
                }
                else
                {
                    if (Path.GetExtension(sFile).ToLower() == ".txt")
                    {
                        // Path.Combine returns the second argument alone when it is rooted, so an
                        // absolute path from the picker is used as is and a bare name is taken
                        // from the export folder.
                        string sFileDest = Path.Combine(sDest, sFile);

                        using (FileStream fs = File.OpenRead(Path.Combine(sDest, sFile)))
                        {
                            if (fs != null)
                            {
                                bStream = new byte[fs.Length];
                                fs.Read(bStream, 0, bStream.Length);
                                fs.Close();
                                bReaded = true;
                            }
                        }
                        if (bReaded)
                        {
                            // The buffered stream outlives this call so the callback can read it
                            // after the user answers.
                            m_aStream = new MemoryStream(bStream);
                            m_aStream.Position = 0;

                            App.ShowMessage(App.GetResString("VTA_UserWordsPage_ImportData_MsgBox_Text", true),
                                App.GetResString("VTA_UserWordsPage_ImportData_MsgBox_Caption", true),
                                MyMsgBoxButtons.YesNo, HandleLoadData_MsgBoxCallback);

                        }
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        private async void HandleLoadData_MsgBoxCallback(MyMsgBoxResults aResult)
        {
            try
            {
                if (aResult == MyMsgBoxResults.Yes && m_aStream != null)
                {
                    m_aStream.Position = 0;
                    List<string> aLines = new List<string>();
                    string sLine;
                    using (StreamReader aReader = new StreamReader(m_aStream))
                    {
                        while (!aReader.EndOfStream)
                        {
                            sLine = aReader.ReadLine();
                            // Repeated tabs are collapsed until none remain, so empty fields
                            // vanish: a, three tabs, b becomes a, two tabs, b, then a, one tab, b.
                            // A row with an empty field thus has fewer columns and fails the count
                            // check below.
                            while (sLine.IndexOf("\t\t") > -1)
                            {
                                sLine = sLine.Replace("\t\t", "\t");
                            }
                            aLines.Add(sLine);
                        }
                    }
                    // The first line must match the marker text ignoring case; otherwise nothing
                    // is changed.
                    if (aLines.Count > 0 && aLines[0].ToLower() == "vallevia vokabeltrainer mywords")
                    {
                        // Reading the property syncs the flat list before it is cleared and
                        // creates it if needed, which AddNewListObject later relies on.
                        if (m_UnitListAllFlat != null)
                        {
                            m_UnitListAllFlat.Clear();
                        }
                        if (m_UnitListAll != null)
                        {
                           m_UnitListAll.Clear();
                        }
                        ClearAll();

                        // Header names and values must have the same count; names are matched in
                        // lower case, and the values under wortschatzname, ausgangssprache and
                        // zielsprache go to the page's text fields 1, 2 and 3. A file with fewer
                        // than four lines throws here or below and is reported through the catch.
                        List<string> aHdr = aLines[1].Split('\t').ToList();
                        List<string> aHdrData = aLines[2].Split('\t').ToList();
                        if (aHdr.Count == aHdrData.Count)
                        {
                            aHdr = aHdr.ConvertAll(x => x.ToLower());
                            int nIndex = aHdr.IndexOf("wortschatzname");
                            if (nIndex > -1)
                            {
                                aPage.SetTextField(1, aHdrData[nIndex]);
                            }
                            nIndex = aHdr.IndexOf("ausgangssprache");
                            if (nIndex > -1)
                            {
                                aPage.SetTextField(2, aHdrData[nIndex]);
                            }
                            nIndex = aHdr.IndexOf("zielsprache");
                            if (nIndex > -1)
                            {
                                aPage.SetTextField(3, aHdrData[nIndex]);
                            }
                        }

                        aHdr = aLines[3].Split('\t').ToList();
                        aHdr = aHdr.ConvertAll(x => x.ToLower());
                        // Declared outside the loop, so a missing column keeps the value from the
                        // previous row.
                        string sCaption = "";
                        string sSource = "";
                        string sTarget = "";
                        string sContext = "";
                        for (int i = 4; i < aLines.Count; i++)
                        {
                            aHdrData = aLines[i].Split('\t').ToList();
                            // Rows whose field count differs from the column count are skipped.
                            if (aHdr.Count == aHdrData.Count)
                            {
                                int nIndex = aHdr.IndexOf("kapitelname");
                                if (nIndex > -1)
                                {
                                    sCaption = aHdrData[nIndex];
                                }
                                nIndex = aHdr.IndexOf("vokabel ausgangssprache");
                                if (nIndex > -1)
                                {
                                    sSource = aHdrData[nIndex];
                                }
                                nIndex = aHdr.IndexOf("vokabel zielsprache");
                                if (nIndex > -1)
                                {
                                    sTarget = aHdrData[nIndex];
                                }
                                nIndex = aHdr.IndexOf("kontextsatz");
                                if (nIndex > -1)
                                {
                                    sContext = aHdrData[nIndex];
                                }
                                // Rows are grouped by their kapitelname value: the first row with
                                // a new value creates a root, which is looked up again to get the
                                // stored object.
                                CUserWordsUnit aParent = ExistsUnit(sCaption);
                                if (aParent == null)
                                {
                                    AddNewListObject(aParent, sCaption, sSource, sTarget, sContext);
                                    aParent = ExistsUnit(sCaption);
                                    // The list view is refreshed after each new root and each
                                    // entry; reading m_UnitListAllFlat here also puts the new root
                                    // into the flat list.
                                    aPage.SetLVItemsSource(m_UnitListAllFlat, false);
                                }
                                AddNewListObject(aParent, sCaption, sSource, sTarget, sContext);
                                aPage.SetLVItemsSource(m_UnitListAllFlat, false);
                            }                            
                        }
                        // Saves the imported units as a package under the current or a newly
                        // generated ProductID.
                        await WritePKG();
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// Opens the save picker for the bundled sample file; the sample is written in
        /// OnActivityResultHandler once the user picks a location.
        /// </summary>
        public async Task DoSaveSampleFile()
        {
            try
            {
                Stream aStream = null;
                aStream = App.DPFF.ReadFile("installed::App_Data/MyWordsSample.txt");
                byte[] bStream = new byte[aStream.Length];
                aStream.Read(bStream, 0, bStream.Length);
                string sSrc = App.DPFF.GetExportPath();
                string sDest = "CV_VTA_MyWordsSample.txt";
                ShowFileChooser(true);
                aStream = null;
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }

        /// <summary>
        /// Starts an Android document picker: create-document when saving, with the sample's file
        /// name suggested, open-document otherwise. Any MIME type is allowed, limited to openable
        /// documents.
        /// </summary>
        private void ShowFileChooser(bool bSave)
        {
            try
            {
                Android.Content.Intent aIntent = new Android.Content.Intent(bSave ? Android.Content.Intent.ActionCreateDocument : Android.Content.Intent.ActionOpenDocument);
                aIntent.SetType("*/*");
                aIntent.AddCategory(Android.Content.Intent.CategoryOpenable);
                if (bSave)
                {
                    aIntent.PutExtra(Android.Content.Intent.ExtraTitle, "CV_VTA_MyWordsSample.txt");
                }

                ((MainActivity)Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity).OnActivityResultHandler += OnActivityResultHandler;
                // The handler is attached to the main activity before the picker starts and
                // removes itself on the first result; the request code tells that handler whether
                // to write or read.
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.StartActivityForResult(
                    Android.Content.Intent.CreateChooser(aIntent, "Dateiname zum Speichern..."), bSave ? WRITE_REQUEST_CODE : READ_REQUEST_CODE);
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }
        
        /// <summary>
        /// Handles the picker result: detaches itself, ignores a null path, writes the bundled
        /// sample on the write code, and hands the path to DoLoadData on the read code.
        /// </summary>
        public void OnActivityResultHandler(string sPath, int nRequestCode)
        {
            try
            {
                ((MainActivity)Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity).OnActivityResultHandler -= OnActivityResultHandler;
                if (sPath != null)
                {
                    if (nRequestCode == WRITE_REQUEST_CODE)
                    {
                        Stream aStream = null;
                        aStream = App.DPFF.ReadFile("installed::App_Data/MyWordsSample.txt");
                        byte[] bStream = new byte[aStream.Length];
                        aStream.Read(bStream, 0, bStream.Length);
                        // File.Create overwrites any existing file at the chosen path.
                        using (FileStream fs = File.Create(sPath))
                        {
                            if (fs != null)
                            {
                                fs.Write(bStream, 0, bStream.Length);
                                fs.Close();
                            }
                        }
                    }
                    else if(nRequestCode == READ_REQUEST_CODE)
                    {
                        // Not awaited; DoLoadData checks this path's .txt extension and then shows
                        // the confirmation box.
                        DoLoadData(sPath);
                    }
                }
            }
            catch (Exception exp)
            {
                App.HandleError(exp);
            }
        }
    }
}
