/*
 * Sets up an imprint popup: it makes labels and images tappable and fills label texts from shared
 * string constants. All the work happens in the constructor. The XAML is loaded first, then each
 * tappable view gets a TapGestureRecognizer whose Tapped event calls a static App handler that
 * opens a website, the data policy, the permissions page or a support mail. The label texts are
 * assigned last. The only instance method, Datenschutz, forwards a tap to App.OpenDataPolicy, and
 * the page keeps no state of its own beyond its controls.
 */
using System;
using Xamarin.Forms;

namespace VTA
{
    public partial class Impressum : CPageBasePopup
    {
        /// <summary>
        /// Every tap target and text is set here, so the page is fully wired once construction
        /// returns and needs no later setup call.
        /// </summary>
        public Impressum()
        {
            // Must come first, because lblAppprove2, imgApp36Gratis2 and the other named elements
            // are only assigned while the XAML is loaded; touching them earlier would throw a
            // NullReferenceException.
            InitializeComponent();

            #region TapGestureRecognizer - This needs to be done like this

            // Each Tapped subscription needs a handler with the (object, EventArgs) signature,
            // which the App methods used below provide.
            var tapGestureRecognizer_OpenAppproveFeatures = new TapGestureRecognizer();
            tapGestureRecognizer_OpenAppproveFeatures.Tapped += App.OpenWebsite_AppproveFeatures;
            lblAppprove2.GestureRecognizers.Add(tapGestureRecognizer_OpenAppproveFeatures);

            var tapGestureRecognizer_OpenUrlBilderlink = new TapGestureRecognizer();
            tapGestureRecognizer_OpenUrlBilderlink.Tapped += App.OpenWebsite_BilderLink;
            lblbBilderDownload2.GestureRecognizers.Add(tapGestureRecognizer_OpenUrlBilderlink);

            // One recognizer instance is added to four views, so tapping either image or either
            // label runs the same App.OpenWebsite_App36 subscription; changing this handler
            // changes all four targets at once.
            var tapGestureRecognizer_OpenWebsite_App36 = new TapGestureRecognizer();
            tapGestureRecognizer_OpenWebsite_App36.Tapped += App.OpenWebsite_App36;
            imgApp36Gratis2.GestureRecognizers.Add(tapGestureRecognizer_OpenWebsite_App36);
            lblApp36Gratis2.GestureRecognizers.Add(tapGestureRecognizer_OpenWebsite_App36);
            imgApp36Premium2.GestureRecognizers.Add(tapGestureRecognizer_OpenWebsite_App36);
            lblApp36Premium2.GestureRecognizers.Add(tapGestureRecognizer_OpenWebsite_App36);

            // The two data policy labels each get their own recognizer, but both subscribe
            // App.OpenDataPolicy, so they behave identically.
            var tapGestureRecognizer_OpenDataPolicy = new TapGestureRecognizer();
            tapGestureRecognizer_OpenDataPolicy.Tapped += App.OpenDataPolicy;
            lblSeiteDatenschutz.GestureRecognizers.Add(tapGestureRecognizer_OpenDataPolicy);

            var tapGestureRecognizer_OpenDataPrivacy = new TapGestureRecognizer();
            tapGestureRecognizer_OpenDataPrivacy.Tapped += App.OpenDataPolicy;
            lblSeitePrivacy.GestureRecognizers.Add(tapGestureRecognizer_OpenDataPrivacy);

            // This one goes through the instance method Datenschutz rather than App directly. It
            // still ends in App.OpenDataPolicy, so this permissions label opens the same target as
            // the data policy labels.
            var tapGestureRecognizer_OpenPermissionsAndroidApp = new TapGestureRecognizer();
            tapGestureRecognizer_OpenPermissionsAndroidApp.Tapped += Datenschutz;
            lblPermissionsAndroidApp.GestureRecognizers.Add(tapGestureRecognizer_OpenPermissionsAndroidApp);

            // The Android and Apple permission labels both subscribe App.OpenPermissions, so
            // tapping either one opens the same target.
            var tapGestureRecognizer_OpenPermissionsAndroid = new TapGestureRecognizer();
            tapGestureRecognizer_OpenPermissionsAndroid.Tapped += App.OpenPermissions;
            lblPermissionsAndroid.GestureRecognizers.Add(tapGestureRecognizer_OpenPermissionsAndroid);

            var tapGestureRecognizer_OpenPermissionsApple = new TapGestureRecognizer();
            tapGestureRecognizer_OpenPermissionsApple.Tapped += App.OpenPermissions;
            lblPermissionsApple.GestureRecognizers.Add(tapGestureRecognizer_OpenPermissionsApple);


            // Tapping the support label hands off to App.OpenMailto_Support; the label's text
            // itself is assigned further down.
            var tapGestureRecognizer_OpenMailto_Support = new TapGestureRecognizer();
            tapGestureRecognizer_OpenMailto_Support.Tapped += App.OpenMailto_Support;
            lblMailtoSupport.GestureRecognizers.Add(tapGestureRecognizer_OpenMailto_Support);

            #endregion

            #region Label init content

            // These assignments run after InitializeComponent, so they replace any text the XAML
            // gave these labels. The tappable partner labels lblAppprove2 and lblbBilderDownload2
            // get no text here.
            lblAppprove1.Text = CStringConstants.STRING_CONST_005_lblAppprove;


            lblbBilderDownload1.Text = CStringConstants.STRING_CONST_006_lblbBilderDownload;

            lblApp36Text.Text = CStringConstants.STRING_CONST_007_lblApp36Text;

            // Constants 129 to 152 map one to one onto the headline and lblSeitePrivacy1 to
            // lblSeitePrivacy23. Adding a paragraph needs both a new label in the XAML and a new
            // constant.
            lblSeitePrivacyHeadline.Text = CStringConstants.STRING_CONST_129_lblSeitePrivacyHeadline;
            lblSeitePrivacy1.Text = CStringConstants.STRING_CONST_130_lblSeitePrivacy1;
            lblSeitePrivacy2.Text = CStringConstants.STRING_CONST_131_lblSeitePrivacy2;
            lblSeitePrivacy3.Text = CStringConstants.STRING_CONST_132_lblSeitePrivacy3;
            lblSeitePrivacy4.Text = CStringConstants.STRING_CONST_133_lblSeitePrivacy4;
            lblSeitePrivacy5.Text = CStringConstants.STRING_CONST_134_lblSeitePrivacy5;
            lblSeitePrivacy6.Text = CStringConstants.STRING_CONST_135_lblSeitePrivacy6;
            lblSeitePrivacy7.Text = CStringConstants.STRING_CONST_136_lblSeitePrivacy7;
            lblSeitePrivacy8.Text = CStringConstants.STRING_CONST_137_lblSeitePrivacy8;
            lblSeitePrivacy9.Text = CStringConstants.STRING_CONST_138_lblSeitePrivacy9;
            lblSeitePrivacy10.Text = CStringConstants.STRING_CONST_139_lblSeitePrivacy10;
            lblSeitePrivacy11.Text = CStringConstants.STRING_CONST_140_lblSeitePrivacy11;
            lblSeitePrivacy12.Text = CStringConstants.STRING_CONST_141_lblSeitePrivacy12;
            lblSeitePrivacy13.Text = CStringConstants.STRING_CONST_142_lblSeitePrivacy13;
            lblSeitePrivacy14.Text = CStringConstants.STRING_CONST_143_lblSeitePrivacy14;
            lblSeitePrivacy15.Text = CStringConstants.STRING_CONST_144_lblSeitePrivacy15;
            lblSeitePrivacy16.Text = CStringConstants.STRING_CONST_145_lblSeitePrivacy16;
            lblSeitePrivacy17.Text = CStringConstants.STRING_CONST_146_lblSeitePrivacy17;
            lblSeitePrivacy18.Text = CStringConstants.STRING_CONST_147_lblSeitePrivacy18;
            lblSeitePrivacy19.Text = CStringConstants.STRING_CONST_148_lblSeitePrivacy19;
            lblSeitePrivacy20.Text = CStringConstants.STRING_CONST_149_lblSeitePrivacy20;
            lblSeitePrivacy21.Text = CStringConstants.STRING_CONST_150_lblSeitePrivacy21;
            lblSeitePrivacy22.Text = CStringConstants.STRING_CONST_151_lblSeitePrivacy22;
            lblSeitePrivacy23.Text = CStringConstants.STRING_CONST_152_lblSeitePrivacy23;

            // Constants 153 to 174 follow the same pattern for the headline and
            // lblSeiteDatenschutz1 to lblSeiteDatenschutz21.
            lblSeiteDatenschutzHeadline.Text = CStringConstants.STRING_CONST_153_lblSeiteDatenschutzHeadline;
            lblSeiteDatenschutz1.Text = CStringConstants.STRING_CONST_154_lblSeiteDatenschutz1;
            lblSeiteDatenschutz2.Text = CStringConstants.STRING_CONST_155_lblSeiteDatenschutz2;
            lblSeiteDatenschutz3.Text = CStringConstants.STRING_CONST_156_lblSeiteDatenschutz3;
            lblSeiteDatenschutz4.Text = CStringConstants.STRING_CONST_157_lblSeiteDatenschutz4;
            lblSeiteDatenschutz5.Text = CStringConstants.STRING_CONST_158_lblSeiteDatenschutz5;
            lblSeiteDatenschutz6.Text = CStringConstants.STRING_CONST_159_lblSeiteDatenschutz6;
            lblSeiteDatenschutz7.Text = CStringConstants.STRING_CONST_160_lblSeiteDatenschutz7;
            lblSeiteDatenschutz8.Text = CStringConstants.STRING_CONST_161_lblSeiteDatenschutz8;
            lblSeiteDatenschutz9.Text = CStringConstants.STRING_CONST_162_lblSeiteDatenschutz9;
            lblSeiteDatenschutz10.Text = CStringConstants.STRING_CONST_163_lblSeiteDatenschutz10;
            lblSeiteDatenschutz11.Text = CStringConstants.STRING_CONST_164_lblSeiteDatenschutz11;
            lblSeiteDatenschutz12.Text = CStringConstants.STRING_CONST_165_lblSeiteDatenschutz12;
            lblSeiteDatenschutz13.Text = CStringConstants.STRING_CONST_166_lblSeiteDatenschutz13;
            lblSeiteDatenschutz14.Text = CStringConstants.STRING_CONST_167_lblSeiteDatenschutz14;
            lblSeiteDatenschutz15.Text = CStringConstants.STRING_CONST_168_lblSeiteDatenschutz15;
            lblSeiteDatenschutz16.Text = CStringConstants.STRING_CONST_169_lblSeiteDatenschutz16;
            lblSeiteDatenschutz17.Text = CStringConstants.STRING_CONST_170_lblSeiteDatenschutz17;
            lblSeiteDatenschutz18.Text = CStringConstants.STRING_CONST_171_lblSeiteDatenschutz18;
            lblSeiteDatenschutz19.Text = CStringConstants.STRING_CONST_172_lblSeiteDatenschutz19;
            lblSeiteDatenschutz20.Text = CStringConstants.STRING_CONST_173_lblSeiteDatenschutz20;
            lblSeiteDatenschutz21.Text = CStringConstants.STRING_CONST_174_lblSeiteDatenschutz21;

            // These three labels also received tap recognizers above, so the text set here is the
            // visible text of those links.
            lblPermissionsAndroid.Text = CStringConstants.STRING_CONST_175_lblPermissionsAndroid;
            lblPermissionsApple.Text = CStringConstants.STRING_CONST_176_lblPermissionsApple;
            lblMailtoSupport.Text = CStringConstants.STRING_CONST_177_lblMailtoSupport;

            #endregion
        }

        /// <summary>
        /// Has the EventHandler signature so it can be subscribed to Tapped directly, and passes
        /// sender and args on to App.OpenDataPolicy without changing them.
        /// </summary>
        public void Datenschutz(System.Object sender, EventArgs args)
        {
            App.OpenDataPolicy(sender, args);
        }
    }
}
