/*
 * Code-behind for a page where the user builds their own word lists of chapters and vocabulary,
 * edits them in an overlay box, writes them to a package and can then open that package for
 * training. Button clicks are routed by which control sent them, and most actions go through
 * m_Logic. The edit and save-success overlays are shown and hidden by toggling the visibility of
 * their outer containers.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA
{
	public partial class VTA_UserWordsPage : CPageBaseGrid
	{
		/// <summary>
		/// One handler serves every button and picks its branch by comparing the sender with each
		/// known control.
		/// </summary>
		private async void AButtonStateControlClicked(object sender)
		{
			try{
				if(sender == aBtnDeleteBox)
				{
					// A box mode of 2 uses the vocabulary-delete wording and any other mode uses
					// the chapter wording. The user's Yes/No answer is handled by MsgCallback.
					App.ShowMessage(m_nBoxMode == 2 ? string.Format(App.GetResString("VTA_UserWordsPage_Message_DeleteVocab",true), aEntry1Box.Text) : string.Format(App.GetResString("VTA_UserWordsPage_Message_DeleteChapter",true), aEntry1Box.Text),App.GetResString("VTA_UserWordsPage_Message_Caption", true),MyMsgBoxButtons.YesNo,MsgCallback);
				}
				else if (sender == aBtnSaveBox)
				{
					AddVocBox_SV.IsVisible = false;
					// An empty edit ID means the box was opened to add an entry, and any other ID
					// updates that existing entry.
					if (m_sCurrentEditID == "")
					{
						m_Logic.AddNewListObject(m_aCurrentEditParent, aEntry1Box.Text, aEntry1Box.Text, aEntry2Box.Text, aEntry3Box.Text);
						// Flags the parent unit in UnitListAll with DoUpdate after a child is
						// added to it.
						if (m_aCurrentEditParent != null)
						{
							CUserWordsUnit aParent = m_Logic.UnitListAll.FirstOrDefault(x => x.ID == m_aCurrentEditParent.ID);
							if (aParent != null)
								aParent.DoUpdate = true;
						}
					}
					else
					{
						m_Logic.UpdateListObject(m_aCurrentEditParent, m_sCurrentEditID, aEntry1Box.Text, aEntry1Box.Text, aEntry2Box.Text, aEntry3Box.Text);
					}
					// Rebuilds the list view from the flat list so the added or changed entry
					// appears.
					SetLVItemsSource(m_Logic.m_UnitListAllFlat,false);
				}
				else if (sender == aBtnAddChapter)
				{
					ShowEditBox(false, null, "", null, null, null);
				}
				else if (sender == aBtnSave)
				{
					aParent.IsBusy = true;
					bool bRes = await m_Logic.WritePKG();
					if (bRes)
					{
						// Training is enabled only when at least one unit holds items.
						aBtnTrainingSaveBox.IsEnabled = m_Logic.UnitListAll.FirstOrDefault(x => x.Items.Count > 0) != null;
						SaveSuccessBox_SV.IsVisible = true;
					}
					aParent.IsBusy = false;

				}
				else if (sender == aBtnContinueSaveBox)
				{
					SaveSuccessBox_SV.IsVisible = false;
				}
				else if (sender == aBtnTrainingSaveBox)
				{
					// Tracking, package loading and navigation run off the UI thread.
					await Task.Run(() =>
					{
						App.Tracking.TrackEvent(VTA.TrackingFlags.Tracking_MyWordsDone, m_Logic.PackageMetaData.PackageMetaData.sCardsCount.ToString());
						App.DataProvider.LoadPackage(m_Logic.PackageMetaData.PackageMetaData.sProductID, true);
						// The package opens in one of two content-selection pages, depending on
						// IsVBTA.
						if (!App.DataProvider.IsVBTA)
							App.Navigate(PageType.VTA_ContentSelectionPage, new CNaviParamsObj() { sItemID = m_Logic.PackageMetaData.PackageMetaData.sProductID }, false, false, false, false, true);
						else
							App.Navigate(PageType.VTA_Verben_ContentSelectionPage, new CNaviParamsObj() { sItemID = m_Logic.PackageMetaData.PackageMetaData.sProductID }, false, false, false, false, true);
					}
					);
				}

			}
			catch (Exception aExc) { App.HandleError(aExc); }
		}

		private async void Menu_MenuControlUserWordsSelected(object sender, string sCaption)
		{
			try
			{
				// Menu entries are matched by their caption resource keys.
				if (sCaption == "VTA_caption_import_data")
				{
					await m_Logic.DoLoadData("");
				}
				else if (sCaption == "VTA_save_template_file")
				{
					await m_Logic.DoSaveSampleFile();
				}
				else if (sCaption == "VTA_user_words_help")
				{
					App.ShowMessage(App.GetResString("VTA_UserWordsPage_ImportData_InfoText", true));
				}
				
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}

		private void ListViewAddVocab_TouchActionEventHandler(object sender, TouchTracking.TouchActionEventArgs args, TouchTracking.TouchActionButtonType button)
		{
			try
			{
				// Reacts only to a finished touch, and only placeholder (fake) rows open the box
				// for adding vocabulary under that unit.
				if (args.Type == TouchTracking.TouchActionType.Released)
				{
					CUserWordsUnit aVocab = (CUserWordsUnit)((CMyGrid)sender).BindingContext;
					if(aVocab.IsFake)
						ShowEditBox(true,aVocab, "");
				}
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}

		private void AddVocBox_TapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			// Only a tap on the backdrop itself closes the overlay.
			if (sender == AddVocBox)
				AddVocBox_SV.IsVisible = false;
		}

		private void SaveSuccessBox_TapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			if (sender == SaveSuccessBox)
				SaveSuccessBox_SV.IsVisible = false;
		}

        public void SetTextField(int nIdx, string sText)
        {
			// Index 1 sets the title, 2 the source language and 3 the target language. Any other
			// index changes nothing.
			if (nIdx == 1)
				aEntryTitle.Text = sText;
			else if(nIdx == 2)
				 aEntrySourceLang.Text = sText;
			else if(nIdx == 3)
				 aEntryTargetLang.Text = sText;

		}
    }

}
