/*
 * Builds the page header in code: separator rows, a row of buttons and a caption, and a hidden
 * search row.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VTA_UserControl
{
	public partial class PageHeaderTemplate : VTA.CMyGrid
	{
		/// <summary>
		/// Rows 0 and 2 start at zero height. Shop and Home share column 2, and Menu, Search and
		/// Close share column 3.
		/// </summary>
		private void InitializeComponent()
		{
			LayoutRoot = this;
			VerticalOptions = LayoutOptions.Start;
			HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_Control"];
			BackgroundColor = (Color)Application.Current.Resources["VTA_White"];

			//
			// Master Grid ////////////////////////////////////////////////////////////////////////
			//
			{
				RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("0") });
				RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*") });
				RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("0") });
				RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1") });
				ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") });

				// aSeperatorUp /////////////////////////////////////////////////////////////////////////
				{
					var box = new VTA.CMyStackLayout
					{
						BackgroundColor = (Color)Application.Current.Resources["VTA_Grey_D9"]
						, InputTransparent = true
					};

					aSeperatorUp = box;
					this.Children.Add(box);
					box.SetValue(Grid.RowProperty, 0);
				}

				// aSeperatorDown /////////////////////////////////////////////////////////////////////////
				{
					var box = new VTA.CMyStackLayout
					{
						BackgroundColor = (Color)Application.Current.Resources["VTA_Grey_D9"]
						, InputTransparent = true
					};

					aSeperatorDown = box;
					this.Children.Add(box);
					box.SetValue(Grid.RowProperty, 3);
				}

				// aGridElements /////////////////////////////////////////////////////////////////////////
				{
					var grd = new VTA.CMyGrid();
					aGridElements = grd;
					grd.SetValue(Grid.RowProperty, 1);
					grd.SizeChanged += this.CMyGrid_SizeChanged;
					{
						grd.RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") });
						grd.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto") });
						grd.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") });
						grd.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto") });
						grd.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto") });

						// Back navigation /////////////////////////////////////////////////////////////////////////
						{
							var grdBack = new VTA.CMyGrid();
							grdBack.SetValue(Grid.ColumnProperty, 0);
							{
								grdBack.RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") });
								grdBack.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto") });
								grdBack.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto") });
								grdBack.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto") });

								// BtnBack /////////////////////////////////////////////////////////////////////////
								{
									var btn = new ButtonStateControl
									{
										SourceImageUp = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_IconImageArrowHeaderBack"]
										, SourceImageDown = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_IconImageArrowHeaderBack"]
										, StretchMode = Aspect.AspectFit
										, ImageCacheMode = VTA.ImageCacheModeFlags.CacheGlobal
										, TintColor = (Color)Application.Current.Resources["VTA_Grey_33"]
										, TintColorDown = (Color)Application.Current.Resources["VTA_Black"]
										, TintColorOver = (Color)Application.Current.Resources["VTA_Black"]
										, WidthRequest = (double)Application.Current.Resources["PageHeaderTemplate_Width_BackControl"]
										, HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_BackControl"]
										, Margin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Margin_BackControl"]
										, IsVisible = false
									};

									BtnBack = btn;
									grdBack.Children.Add(btn);
									btn.SetValue(Grid.RowProperty, 0);
									btn.SetValue(Grid.ColumnProperty, 0);
									btn.SizeChanged += this.CMyGrid_SizeChanged;
								}
								// aPageBack Text /////////////////////////////////////////////////////////////////////////
								{
									var lbl = new VTA.CMyLabel
									{
										Text = ""
										, VerticalTextAlignment = TextAlignment.Center
										, HorizontalTextAlignment = TextAlignment.Start
										, MyFontStyle = (VTA.CMyLabelFontSizesStyles)Application.Current.Resources["PageHeaderTemplate_PageBackText_FontStyle"]
										, IsVisible = false
										, TextColor = (Color)Application.Current.Resources["VTA_Grey_33"]
										, LineBreakMode = LineBreakMode.TailTruncation
										, InputTransparent = false
									};

									{
										var tap = new TapGestureRecognizer();
										tap.Tapped += this.LabelTapGestureRecognizer_Tapped;

										lbl.GestureRecognizers.Add(tap);
									}

									PageBackText = lbl;
									grdBack.Children.Add(lbl);
									lbl.SetValue(Grid.RowProperty, 0);
									lbl.SetValue(Grid.ColumnProperty, 1);
								}
								// aPageImg /////////////////////////////////////////////////////////////////////////
								{
									var img = new VTA.CMyImage
									{
										HorizontalOptions = LayoutOptions.Start
										, VerticalOptions = LayoutOptions.Center
										, Aspect = Aspect.AspectFit
										, Cache = VTA.ImageCacheModeFlags.CacheGlobal
										, Margin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Icon_Margin"]
										, HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_IconControl"]
										, WidthRequest = (double)Application.Current.Resources["PageHeaderTemplate_Width_IconControl"]
									};

									aPageImg = img;
									grdBack.Children.Add(img);
									img.SetValue(Grid.RowProperty, 0);
									img.SetValue(Grid.RowSpanProperty, 1);
									img.SetValue(Grid.ColumnProperty, 2);
								}
							}
							grd.Children.Add(grdBack);
						}
						// aPageCaption /////////////////////////////////////////////////////////////////////////
						{
							var lbl = new VTA.CMyLabel
							{
								Text = ""
								, HorizontalTextAlignment = TextAlignment.Center
								, VerticalOptions = LayoutOptions.Center
								, MyFontStyle = (VTA.CMyLabelFontSizesStyles)Application.Current.Resources["PageHeaderTemplate_PageCaption_FontStyle"]
								, IsEnabled = true
								, TextColor = (Color)Application.Current.Resources["VTA_Grey_33"]
								, LineBreakMode = LineBreakMode.TailTruncation
								, InputTransparent = false
							};

							{
								var tap = new TapGestureRecognizer();
								tap.Tapped += this.LabelTapGestureRecognizer_Tapped;

								lbl.GestureRecognizers.Add(tap);
							}

							PageCaption = lbl;
							grd.Children.Add(lbl);
							lbl.SetValue(Grid.RowProperty, 0);
							lbl.SetValue(Grid.ColumnProperty, 1);
							lbl.SetValue(Grid.ColumnSpanProperty, 1);
						}
						// BtnShop /////////////////////////////////////////////////////////////////////////
						{
							var btn = new ButtonStateControl
							{
								SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_Shop"]
								, SourceImageDown = (string)Application.Current.Resources["VTA_Main_Icon_Shop"]
								, StretchMode = Aspect.AspectFit
								, TintColor = (Color)Application.Current.Resources["VTA_Grey_99"]
								, TintColorDown = (Color)Application.Current.Resources["VTA_Black"]
								, TintColorOver = (Color)Application.Current.Resources["VTA_Black"]
								, WidthRequest = (double)Application.Current.Resources["PageHeaderTemplate_Width_MenuControl"]
								, HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_MenuControl"]
								, Margin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Margin_MenuControl"]
								, IsVisible = true
							};

							BtnShop = btn;
							grd.Children.Add(btn);
							btn.SetValue(Grid.RowProperty, 0);
							btn.SetValue(Grid.ColumnProperty, 2);
						}
						// BtnHome /////////////////////////////////////////////////////////////////////////
						{
							var btn = new ButtonStateControl
							{
								SourceImageUp = (string)Application.Current.Resources["VTA_Main_Icon_CloseCross"]
								, SourceImageDown = (string)Application.Current.Resources["VTA_Main_Icon_CloseCross"]
								, StretchMode = Aspect.AspectFit
								, ImageCacheMode = VTA.ImageCacheModeFlags.CacheGlobal
								, TintColor = (Color)Application.Current.Resources["VTA_Grey_99"]
								, TintColorDown = (Color)Application.Current.Resources["VTA_Black"]
								, TintColorOver = (Color)Application.Current.Resources["VTA_Black"]
								, WidthRequest = (double)Application.Current.Resources["PageHeaderTemplate_Width_MenuControl"]
								, HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_MenuControl"]
								, Margin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Margin_MenuControl"]
								, IsVisible = true
							};

							BtnHome = btn;
							grd.Children.Add(btn);
							btn.SetValue(Grid.RowProperty, 0);
							btn.SetValue(Grid.ColumnProperty, 2);
						}
						// BtnMenu /////////////////////////////////////////////////////////////////////////
						{
							var btn = new ButtonStateControl
							{
								SourceImageUp = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_Menu"]
								, SourceImageDown = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_Menu"]
								, StretchMode = Aspect.AspectFit
								, ImageCacheMode = VTA.ImageCacheModeFlags.CacheGlobal
								, TintColor = (Color)Application.Current.Resources["VTA_Grey_99"]
								, TintColorDown = (Color)Application.Current.Resources["VTA_Black"]
								, TintColorOver = (Color)Application.Current.Resources["VTA_Black"]
								, WidthRequest = (double)Application.Current.Resources["PageHeaderTemplate_Width_MenuControl"]
								, HeightRequest = (double)Application.Current.Resources["PageHeaderTemplate_Height_MenuControl"]
								, Margin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Margin_MenuControl"]
								, IsVisible = true
							};

							BtnMenu = btn;
							grd.Children.Add(btn);
							btn.SetValue(Grid.RowProperty, 0);
							btn.SetValue(Grid.ColumnProperty, 3);
						}
						// BtnSearch /////////////////////////////////////////////////////////////////////////
						{
							var btn = new ButtonStateControl
							{
								SourceImageUp = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_IconImageSearch"]
								, SourceImageDown = (string)(OnPlatform<string>)Application.Current.Resources["VTA_Main_IconImageSearch"]
								, VerticalOptions = LayoutOptions.Center
								, StretchMode = Aspect.AspectFit
								, TintColor = (Color)Application.Current.Resources["VTA_CVRed"]
								, InnerMargin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Btn_Margin"]
								, IsVisible = false
							};

							BtnSearch = btn;
							grd.Children.Add(btn);
							btn.SetValue(Grid.RowProperty, 0);
							btn.SetValue(Grid.ColumnProperty, 3);
						}
						// BtnClose /////////////////////////////////////////////////////////////////////////
						{
							var btn = new ButtonStateControl
							{
								Text = "VTA_generic_dialog_fertig"
								, TextFromID = true
								, TextMargin = new Thickness(0,0,10,0)
								, MyFontStyle = (VTA.CMyLabelFontSizesStyles)Application.Current.Resources["PageHeaderTemplate_PageCaption_FontStyle"]
								, VerticalOptions = LayoutOptions.Center
								, StretchMode = Aspect.AspectFit
								, ForegroundColor = (Color)Application.Current.Resources["VTA_CVRed"]
								, TintColor = (Color)Application.Current.Resources["VTA_CVRed"]
								, InnerMargin = (Thickness)Application.Current.Resources["PageHeaderTemplate_Btn_Margin"]
								, IsVisible = false
							};

							BtnClose = btn;
							grd.Children.Add(btn);
							btn.SetValue(Grid.RowProperty, 0);
							btn.SetValue(Grid.ColumnProperty, 3);
						}
					}
					this.Children.Add(grd);
				}
				// aGridSearch /////////////////////////////////////////////////////////////////////////
				{
					var grd = new VTA.CMyGrid();
					aGridSearch = grd;
					grd.SetValue(Grid.RowProperty, 2);
					grd.SetValue(IsVisibleProperty, false);
					grd.SetValue(IsClippedToBoundsProperty, true);
					{
						grd.RowDefinitions.Add(new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") });

						{
							var col = new ColumnDefinition();
							var bind = new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this);
							col.SetBinding(ColumnDefinition.WidthProperty, bind);
							grd.ColumnDefinitions.Add(col);
						}

						{
							var col = new ColumnDefinition();
							var bind = new Binding("MasterGridMiddle", BindingMode.OneWay, source: this);
							col.SetBinding(ColumnDefinition.WidthProperty, bind);
							grd.ColumnDefinitions.Add(col);
						}

						{
							var col = new ColumnDefinition();
							var bind = new Binding("MasterGridLeftRight", BindingMode.OneWay, source: this);
							col.SetBinding(ColumnDefinition.WidthProperty, bind);
							grd.ColumnDefinitions.Add(col);
						}

						// aSearchBar /////////////////////////////////////////////////////////////////////////
						{
							var search = new global::VTA.CMySearchBar
							{
								IsVisible = false
								, BackgroundColor = (Color)Application.Current.Resources["VTA_White"]
								, PlaceholderColor = (Color)Application.Current.Resources["VTA_Grey_99"]
								, CancelButtonColor = (Color)Application.Current.Resources["VTA_Himmel"]
								, TextColor = (Color)Application.Current.Resources["VTA_Black"]
							};

							aSearchBar = search;
							search.SetValue(Grid.ColumnProperty, 1);
							search.SetValue(global::VTA.CMySearchBar.DefaultTextProperty, "VTA_Header_SearchPlaceholderText");

							var bind = new Binding("DefaultText", converter: (IValueConverter)Application.Current.Resources["TextResConverter"], source: search);
							search.SetBinding(SearchBar.PlaceholderProperty, bind);
							search.TextChanged += this.aSearchBar_TextChanged;
							search.SearchButtonPressed += this.aSearchBar_SearchButtonPressed;

							grd.Children.Add(search);
						}
					}
					this.Children.Add(grd);
				}
			}
		}
	}
}
