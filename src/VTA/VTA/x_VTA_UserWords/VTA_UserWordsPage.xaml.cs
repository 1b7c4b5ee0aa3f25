/*
 * Drives the page where a user creates or edits a personal vocabulary package. The user enters a
 * title, source and target language, and picks one of four icons, and adds chapters and vocabulary
 * entries through an inline edit box. The page keeps the entered values in a
 * CVTA_UserWordsPageLogic instance, which reads and writes the package and holds the flat list of
 * units shown in a list view. OnAppearing builds that list view, loads the package when the start
 * command is "edit", and sets the initial button states. OnDisappearing undoes these steps. Going
 * back writes the package only when the Save button is enabled, then navigates to the products
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media;

using VTA_UserControl;

namespace VTA
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public sealed partial class VTA_UserWordsPage : CPageBaseGrid
	{
		/// <summary>
		/// Created in code on every OnAppearing and inserted into LayoutRoot; OnDisappearing
		/// removes it and sets it to null.
		/// </summary>
		private VTA_UserControl.MyProductsListView aLV;
		/// <summary>
		/// Holds the package metadata and unit list; CheckCanSave and the icon handler copy the
		/// entered values into it.
		/// </summary>
		private CVTA_UserWordsPageLogic m_Logic = null;
		/// <summary>
		/// 0 before any edit box is opened, 1 while the box edits a chapter, 2 while it edits a
		/// vocabulary entry; MsgCallback uses it to tell the logic which kind to delete.
		/// </summary>
		private int m_nBoxMode = 0;
		/// <summary>
		/// Unit whose edit button opened the vocabulary box; null for chapters.
		/// </summary>
		private CUserWordsUnit m_aCurrentEditParent = null;

		/// <summary>
		/// Column widths for the page's master grid, refreshed from application resources in the
		/// constructor and on each orientation change; both default to one star.
		/// </summary>
		public static readonly BindableProperty MasterGridLeftRightProperty =
			BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_UserWordsPage), new GridLength(1, GridUnitType.Star),
				BindingMode.OneWay);
		public static readonly BindableProperty MasterGridMiddleProperty =
			BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_UserWordsPage), new GridLength(1, GridUnitType.Star),
				BindingMode.OneWay);
		public GridLength MasterGridLeftRight
		{
			get
			{
				return (GridLength)GetValue(MasterGridLeftRightProperty);
			}
			set
			{
				SetValue(MasterGridLeftRightProperty, value);
			}
		}
		public GridLength MasterGridMiddle
		{
			get
			{
				return (GridLength)GetValue(MasterGridMiddleProperty);
			}
			set
			{
				SetValue(MasterGridMiddleProperty, value);
			}
		}

		/// <summary>
		/// Set from resources in the constructor; OnAppearing applies TextColor to the page header.
		/// </summary>
		public Color TextColor { get; set; }
		public Color BkColor { get; set; }

		/// <summary>
		/// -1 while no icon is chosen, otherwise 1 to 4 for aImage1 to aImage4; Save stays disabled
		/// until it is above zero.
		/// </summary>
		private int m_nSelectedImageIndex = -1;
		/// <summary>
		/// ID of the unit opened in the edit box; passed to the logic when that unit is deleted.
		/// </summary>
		private string m_sCurrentEditID = "";

		//###########################################################
		public VTA_UserWordsPage()
		{
			try
			{
				BkColor = App.GetResColor("VTA_Grey_F5");
				TextColor = App.GetResColor("VTA_Black");
				InitializeComponent();

				// On tablets and desktops the edit box label takes its width from the continue
				// button's current width.
				if (Device.Idiom != TargetIdiom.Phone)
					aLabelSaveBox.SetBinding(WidthRequestProperty, new Binding(nameof(aBtnContinueSaveBox.Width), BindingMode.OneWay, null, null, null, aBtnContinueSaveBox));


                aEntryTitle.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_WortschatzName", true);
                aEntrySourceLang.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_SourceLang", true);
                aEntryTargetLang.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_TargetLang", true);
                aEntry1Box.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_SourceVoc", true);
                aEntry2Box.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_TargetVoc", true);
                aEntry3Box.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_SourceContext", true);


                // Every text entry gets a transparent border through the padding effect and has
                // text prediction and spell check turned off, so names and language IDs are kept
                // as typed.
                aEntryTitle.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = true, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });
				aEntryTitle.IsTextPredictionEnabled = false;
				aEntryTitle.IsSpellCheckEnabled = false;

				aEntrySourceLang.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = true, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });
				aEntrySourceLang.IsTextPredictionEnabled = false;
				aEntrySourceLang.IsSpellCheckEnabled = false;
				
				aEntryTargetLang.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = true, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });
				aEntryTargetLang.IsTextPredictionEnabled = false;
				aEntryTargetLang.IsSpellCheckEnabled = false;

				aEntry1Box.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = true, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });
				aEntry1Box.IsTextPredictionEnabled = false;
				aEntry1Box.IsSpellCheckEnabled = false;
				
				aEntry2Box.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = true, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });
				aEntry2Box.IsTextPredictionEnabled = false;
				aEntry2Box.IsSpellCheckEnabled = false;
				
				aEntry3Box.Effects.Add(new ValleviaTintEffect.EntryPaddingEffect { bSet = true, bSetColors = true, BorderColor = App.GetResColor("VTA_Transparent") });
				aEntry3Box.IsTextPredictionEnabled = false;
				aEntry3Box.IsSpellCheckEnabled = false;

				// Grid widths come from resources here and again in the orientation handler, so
				// both read the same keys.
				MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
				MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];

				m_Logic = new CVTA_UserWordsPageLogic();
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		~VTA_UserWordsPage()
		{
			CleanUp();
		}
		//###########################################################
		public override void CleanUp()
		{
			// Returns at once when cleanup has already run, so the finalizer and OnDisappearing
			// can both call it.
			if (m_bCleanUpDone)
				return;

			m_Logic = null;

			base.CleanUp();
		}
		//###########################################################
		public void SetLVItemsSource(ObservableRangeCollection<CUserWordsUnit> aItems, bool bSetNull)
		{
			try
			{
				// Hides the list when it is empty and gives aStackLower a margin from resources
				// instead; with items the margin is zero.
				aLV.IsVisible = aItems.Count() > 0;
				if (aLV.IsVisible)
					aStackLower.Margin = new Thickness(0);
				else
					aStackLower.Margin = (Thickness)(Application.Current.Resources["VTA_UserWordsPage_aStackLower_Thickness"]);

				// Clearing the source first makes the list rebind when the same collection
				// instance is passed again.
				if (bSetNull)
					aLV.ItemsSource = null;

				if (aItems != null)
					aLV.ItemsSource = aItems;

                // The list is sized to show every row without scrolling: with a row height of 51
                // and 10 items the request is 510.
                aLV.HeightRequest = (double)(aLV.RowHeight * aItems.Count);
            }
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		void CreateListView()
		{
			try
			{
				aLV = new VTA_UserControl.MyProductsListView();
				aLV.ID = this.ToString();
				aLV.SetValue(Grid.ColumnProperty, 0);
				// Each row comes from CreateUserWordsViewCell; all rows share one fixed height.
				aLV.ItemTemplate = new DataTemplate(CreateUserWordsViewCell);
				aLV.HasUnevenRows = false;
				aLV.IsGroupingEnabled = false;
				// The row height is the resource value plus one, so a resource of 50.0 gives rows
				// of 51.
				aLV.RowHeight = (int)(double)Application.Current.Resources["VTA_UserWordsPage_ListViewRow_HeightRequest"] + 1;
				aLV.VerticalOptions = LayoutOptions.Start;
				aLV.BackgroundColor = App.GetResColor("VTA_Grey_F5");
				aLV.Margin = (Thickness)Application.Current.Resources["VTA_UserWordsPage_ListView_Margin"];
				aLV.SetValue(Grid.RowProperty, 1);
				aLV.IsVisible = false;
				// Inserted at index 1 of the layout's children and into grid row 1; it stays
				// hidden until SetLVItemsSource gets items.
				LayoutRoot.Children.Insert(1, aLV);
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		protected override void OnAppearing()
		{
			try
			{
				base.OnAppearing();
				aParent.PageHeader.BackgroundColor = App.GetResColor("VTA_White");
				aParent.PageHeader.TintColor = App.GetResColor("VTA_Grey_99");
				aParent.PageHeader.TextColor = TextColor;
				
				// Selects the first icon by default; in edit mode the stored icon may replace that
				// choice below.
				ImageTapGestureRecognizer_Tapped(aImage1, null);

				// A fresh list view is built on every appearance, matching its removal in
				// OnDisappearing.
				CreateListView();

				App.AddOrientationChangedHandler(VTA_UserWordsPage_OnOrientationChanged);

				aParent.PageHeader.SetHeaderElements(HeaderElementTypes.Menu | HeaderElementTypes.BackHome, App.GetResString("VTA_UserWordsPage_HeaderText", true));
				aParent.Menu.SetMenuMode(MenuModes.UserWords);
				aParent.Menu.MenuControlUserWordsSelected += Menu_MenuControlUserWordsSelected;

				App.NavigateCompleted(PageType.VTA_UserWordsPage);

				// For a new package the tracked value is the current My Words package count plus
				// one; for an edit it is the count as it stands.
				if(aParent.ParamObject.sStartCommand == "new")
					App.Tracking.TrackEvent(TrackingFlags.Tracking_MyWordsCreated, (App.DataProvider.InstalledProducts.GetMyWordsPackageCount()+1).ToString());

				if (aParent.ParamObject.sStartCommand == "edit")
				{
					App.Tracking.TrackEvent(TrackingFlags.Tracking_MyWordsEdited, (App.DataProvider.InstalledProducts.GetMyWordsPackageCount()).ToString());
					//if the loaded package is the current package, we must uload first
					if (aParent.ParamObject.sItemID == App.DataProvider.CurrentProductID)
						App.DataProvider.UnloadProduct();

					// Loads the package by ID into m_Logic, whose metadata then fills the title
					// and the first product's language IDs.
					m_Logic.ReadPKG(aParent.ParamObject.sItemID);

					aEntryTitle.Text = m_Logic.PackageMetaData.PackageMetaData.sProductName;
                    aEntrySourceLang.Text = m_Logic.PackageMetaData.PackageMetaData.Products[0].sLangSourceID;
                    aEntryTargetLang.Text = m_Logic.PackageMetaData.PackageMetaData.Products[0].sLangTargetID;
					
					// The package description stores the chosen icon; it is searched for inside
					// each icon's current source, and a match selects that icon.
					var sImage = m_Logic.PackageMetaData.PackageMetaData.sProductDescription;
					if (sImage != null)
					{
						if (aImage1.MySource.IndexOf(sImage) > -1)
							ImageTapGestureRecognizer_Tapped(aImage1, null);
						if (aImage2.MySource.IndexOf(sImage) > -1)
							ImageTapGestureRecognizer_Tapped(aImage2, null);
						if (aImage3.MySource.IndexOf(sImage) > -1)
							ImageTapGestureRecognizer_Tapped(aImage3, null);
						if (aImage4.MySource.IndexOf(sImage) > -1)
							ImageTapGestureRecognizer_Tapped(aImage4, null);
					}
				}

				// CheckCanSave on the next line recomputes this button from the same conditions as
				// Save.
				aBtnAddChapter.IsEnabled = false;
				CheckCanSave(false);
				// The list is filled only after CreateListView has created aLV.
				SetLVItemsSource(m_Logic.m_UnitListAllFlat, false);
				// Gives the logic a back reference to the page; OnDisappearing clears it again.
				m_Logic.aPage = this;

				App.Tracking.TrackEvent(TrackingFlags.Tracking_MyWordsPage_Visited, "1");
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		protected override void OnDisappearing()
		{
			try
			{
				// Each handler attached in OnAppearing is detached here, so repeated visits do not
				// stack subscriptions.
				if(aParent != null)
					aParent.Menu.MenuControlUserWordsSelected -= Menu_MenuControlUserWordsSelected;

                App.RemoveOrientationChangedHandler(VTA_UserWordsPage_OnOrientationChanged);

				m_Logic.aPage = null;
				m_Logic = null;


                // Removing the list view keeps the next OnAppearing from adding a second one to
                // LayoutRoot.
                aLV.Effects.Clear();
                LayoutRoot.Children.Remove(aLV);
                aLV = null;
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
			// Base handling and cleanup still run when the steps above fail.
			base.OnDisappearing();
			CleanUp();
		}
		//###########################################################
		protected override bool AParent_VTA_BasePage_BackActionEvent()
		{
			// Starts BackAction without waiting and reports the back action as handled at once.
			BackAction();
			return true;
		}
		//###########################################################
		async Task<bool> BackAction()
		{
			try
			{
				// An enabled Save button means title, both languages and an icon are set; only
				// then is the package written.
				if (aBtnSave.IsEnabled)
					await m_Logic.WritePKG();

				// Navigates to the products page whether or not anything was written; an exception
				// from WritePKG skips the navigation.
				App.Navigate(PageType.VTA_MyProductsPage, new CNaviParamsObj(),false, false, false);
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
			return true;
		}
		//###########################################################
		protected override void Header_OnActionDone(object sender, HeaderElementTypes type, object param)
		{
			try
			{
				// Only the Back header element is handled here; other header actions are ignored.
				if (type == HeaderElementTypes.Back)
					BackAction();
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		private void VTA_UserWordsPage_OnOrientationChanged(object sender, EventArgs e)
		{
			try
			{
				// Re-reads the column widths, so the grid takes on whatever values the resources
				// hold after the rotation.
				MasterGridLeftRight = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_LeftRight"];
				MasterGridMiddle = (GridLength)Application.Current.Resources["VTA_Main_Screen_GridColumn_Middle"];
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		private void ImageTapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			try
			{
				// Every icon is first reset to its unselected image, so at most one shows the
				// selected "s" variant afterwards.
				aImage1.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon1"];
				aImage2.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon2"];
				aImage3.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon3"];
				aImage4.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon4"];

				if (sender == aImage1)
				{
					m_nSelectedImageIndex = 1;
					// The logic receives the unselected resource value, while the tapped icon
					// shows the selected variant.
					m_Logic.ProductImage = (string)Application.Current.Resources["VTA_Main_UserWords_Icon1"];
					aImage1.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon1s"];
				}
				else if (sender == aImage2)
				{
					m_nSelectedImageIndex = 2;
					m_Logic.ProductImage = (string)Application.Current.Resources["VTA_Main_UserWords_Icon2"];
					aImage2.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon2s"];
				}
				else if (sender == aImage3)
				{
					m_nSelectedImageIndex = 3;
					m_Logic.ProductImage = (string)Application.Current.Resources["VTA_Main_UserWords_Icon3"];
					aImage3.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon3s"];
				}
				else if (sender == aImage4)
				{
					m_nSelectedImageIndex = 4;
					m_Logic.ProductImage = (string)Application.Current.Resources["VTA_Main_UserWords_Icon4"];
					aImage4.MySource = (string)Application.Current.Resources["VTA_Main_UserWords_Icon4s"];
				}
				CheckCanSave(false);
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//###########################################################
		private void CheckCanSave(bool bBox)
		{
			try
			{
				if (bBox == false)
				{
					// Package mode: Save needs a non-empty title, source language and target
					// language plus a chosen icon; for example "Food", "de", "en" with icon 2
					// enables it.
					aBtnSave.IsEnabled = (aEntryTitle.Text != null) && (aEntryTitle.Text.Length > 0) &&
										 (aEntrySourceLang.Text != null) && (aEntrySourceLang.Text.Length > 0) &&
										 (aEntryTargetLang.Text != null) && (aEntryTargetLang.Text.Length > 0) &&
										  (m_nSelectedImageIndex > 0);

					// Adding chapters follows the same conditions as saving.
					aBtnAddChapter.IsEnabled = aBtnSave.IsEnabled;

					// Copies the current texts into the logic on every check, including empty or
					// null ones.
					m_Logic.ProductName = aEntryTitle.Text;
					m_Logic.SourceLang = aEntrySourceLang.Text;
					m_Logic.TargetLang = aEntryTargetLang.Text;
				}
				else
				{
					// Edit box mode: the first field is always required; the second is required
					// only while its frame is visible, meaning vocabulary mode.
					var nV1 = string.IsNullOrEmpty(aEntry1Box.Text);
					var nV2 = string.IsNullOrEmpty(aEntry2Box.Text);
					// A chapter named "Unit 1" enables saving because the second field's frame is
					// hidden; a vocabulary entry with an empty target does not.
					aBtnSaveBox.IsEnabled = nV1 == false && (nV2 == false || ((CMyFrame)aEntry2Box.Parent).IsVisible == false);
				}
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//##########################################################
		void AEntryTitle_TextChanged(object sender, TextChangedEventArgs e)
		{
			CheckCanSave(false);
		}
		//##########################################################
		void AEntryTitleBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			CheckCanSave(true);
		}
		//##########################################################
		void StackLayout_BindingContextChanged(object sender, EventArgs e)
		{
		}


		//##########################################################
		async void CMyGrid_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				// DoUpdate (an IsTabStop gebunden): Zeile neu fuellen
				var aGrid = (CMyGrid)sender;
				// Both type checks guard the casts below; other properties, senders and binding
				// contexts are ignored.
				if (e.PropertyName == "IsTabStop" && aGrid.IsTabStop && aGrid.Parent is CMyViewCellUserWordsList && aGrid.BindingContext is CUserWordsUnit)
				{
					((CMyViewCellUserWordsList)aGrid.Parent).SetData();
					((CUserWordsUnit)aGrid.BindingContext).DoUpdate = false;
				}
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//##########################################################
		private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			try
			{
				var oData = (CUserWordsUnit)((CMyStackLayout)sender).BindingContext;
				if (oData != null)
				{
					// Only root units, the chapters, toggle expansion; taps on vocabulary rows do
					// nothing.
					if (oData.IsRoot)
					{
						oData.IsExpanded = !oData.IsExpanded;
						// Resetting the source refreshes the rows and recomputes the list height
						// for the changed item count.
						SetLVItemsSource(m_Logic.m_UnitListAllFlat, false);
					}
				}
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//##########################################################
		void ShowEditBox(bool bAsVoc, CUserWordsUnit aParent = null, string sID = "", string sText1 = null, string sText2 = null, string sText3 = null)
		{
			try
			{
				// The mode recorded here decides in MsgCallback whether a vocabulary entry or a
				// chapter is deleted.
				m_nBoxMode = bAsVoc ? 2 : 1;
				m_sCurrentEditID = sID;
				m_aCurrentEditParent = aParent;

				// Chapter mode hides the second and third labels and fields, which also changes
				// CheckCanSave's rule for the first field.
				AddVocBox_SV.IsVisible = true;
				aLabel2Box.IsVisible = bAsVoc;
				((CMyFrame)aEntry2Box.Parent).IsVisible = bAsVoc;
				aLabel3Box.IsVisible = bAsVoc;
				((CMyFrame)aEntry3Box.Parent).IsVisible = bAsVoc;

				// Null texts become empty strings, so the box never keeps values from the previous
				// edit.
				if (sText1 != null)
					aEntry1Box.Text = sText1;
				else
					aEntry1Box.Text = "";
				
				if (sText2 != null)
					aEntry2Box.Text = sText2;
				else
					aEntry2Box.Text = "";
				
				if (sText3 != null)
					aEntry3Box.Text = sText3;
				else
					aEntry3Box.Text = "";

				// Labels, placeholder and button captions switch between the vocabulary and
				// chapter wording.
				if (bAsVoc)
				{
					aLabel1Box.TextID = "VTA_UserWordsPage_Label_Box1";
					aEntry1Box.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_SourceVoc", true);
					aBtnDeleteBox.Text = "VTA_UserWordsPage_BtnDeleteVoc";
					aBtnSaveBox.Text = "VTA_UserWordsPage_BtnSaveVoc";
				}
				else
				{
					aLabel1Box.TextID = "VTA_UserWordsPage_Label_Box0";
					aEntry1Box.Placeholder = App.GetResString("VTA_UserWordsPage_Placeholder_Chapter", true);
					aBtnDeleteBox.Text = "VTA_UserWordsPage_BtnDeleteChapter";
					aBtnSaveBox.Text = "VTA_UserWordsPage_BtnSaveChapter";
				}
				// Save state is computed after the texts are filled, so prefilled values count.
				CheckCanSave(true);
				aEntry1Box.Focus();
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//##########################################################
		private void Arrow_ButtonStateControlClicked(object sender)
		{
			try
			{
				var aBtn = (VTA_UserControl.ButtonStateControl)sender;
				// The button's grandparent grid holds the row's tap target as its first child,
				// which TapGestureRecognizer_Tapped casts to CMyStackLayout to read the bound
				// unit.
				TapGestureRecognizer_Tapped(((CMyGrid)aBtn.Parent.Parent).Children[0], null);
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//##########################################################
		private void Edit_ButtonStateControlClicked(object sender)
		{
			try
			{
				var oData = (CUserWordsUnit)((VTA_UserControl.ButtonStateControl)sender).BindingContext;
				// Chapters open the box with only their plain caption; vocabulary entries pass
				// source, target and context text and themselves as the edit parent.
				if (oData.IsRoot)
				{
					ShowEditBox(false, null, oData.ID, oData.CaptionPlain);
				}
				else
				{
					ShowEditBox(true, oData, oData.ID, oData.SourceText, oData.TargetText, oData.ContextText);
				}
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
		//##########################################################
		private void MsgCallback(MyMsgBoxResults aRes)
		{
			try
			{
				// On Yes the box closes and the unit with the current edit ID is deleted, then the
				// list is rebuilt; any other answer leaves the box open.
				if (aRes == MyMsgBoxResults.Yes)
				{
					AddVocBox_SV.IsVisible = false;

					m_Logic.DeleteListObject(m_nBoxMode == 2, m_sCurrentEditID);
					SetLVItemsSource(m_Logic.m_UnitListAllFlat, false);
				}
				else
					AddVocBox_SV.IsVisible = true;
			}
			catch (Exception aExc)
			{
				App.HandleError(aExc);
			}
		}
	}
}
