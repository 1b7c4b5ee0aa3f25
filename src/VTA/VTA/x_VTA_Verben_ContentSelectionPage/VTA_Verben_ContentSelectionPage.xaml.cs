/*
 * Handles a grid's IsTabStop change: once the grid becomes a tab stop, its parent view cell loads
 * its data and the bound CUnit's DoUpdate flag is cleared, with any exception passed to
 * App.HandleError.
 */
using Plugin.CurrentActivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA_UserControl;


namespace VTA
{
	[XamlCompilation(XamlCompilationOptions.Skip)]
	public sealed partial class VTA_Verben_ContentSelectionPage : CPageBaseGrid
	{
		#region Properties

		/// <summary>
		/// Default is default(GridLength), a zero absolute length.
		/// </summary>
		public static readonly BindableProperty MasterGridLeftRightProperty = BindableProperty.Create("MasterGridLeftRight", typeof(GridLength), typeof(VTA_Verben_ContentSelectionPage), default(GridLength));
		public static readonly BindableProperty MasterGridMiddleProperty = BindableProperty.Create("MasterGridMiddle", typeof(GridLength), typeof(VTA_Verben_ContentSelectionPage), default(GridLength));

		#endregion


		private async void SetAsync(PropertyChangedEventArgs e, object sender)
		{
			try
			{
				if (e.PropertyName == "IsTabStop")
				{
					// The sender must be a CMyGrid inside a CMyViewCellContentSelectionList, or
					// the cast throws and the catch below handles it.
					if (((CMyGrid)sender).IsTabStop)
					{
						((CMyViewCellContentSelectionList)((CMyGrid)sender).Parent).SetData();
						// Without a binding context there is no unit whose flag can be cleared.
						if (((CMyGrid)sender).BindingContext != null)
							((CUnit)((CMyGrid)sender).BindingContext).DoUpdate = false;
					}
				}
			}
			catch (Exception ex)
			{
				App.HandleError(ex);
			}
		}
	}
}
