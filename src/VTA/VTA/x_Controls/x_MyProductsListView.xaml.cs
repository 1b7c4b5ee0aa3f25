/*
 * List view for products with two constructors; its finalizer calls UnapplyBindings.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VTA;

namespace VTA_UserControl
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyProductsListView : CMyListView
    {
        public MyProductsListView ()
		{
			InitializeComponent ();
		}

        /// <summary>
        /// A call with no arguments resolves to the parameterless constructor above, not to this
        /// one with its default strategy.
        /// </summary>
        public MyProductsListView(ListViewCachingStrategy aValue = ListViewCachingStrategy.RecycleElement) : base(aValue)
        {
            InitializeComponent();
        }

        ~MyProductsListView()
        {
            UnapplyBindings();
        }

    }
}
