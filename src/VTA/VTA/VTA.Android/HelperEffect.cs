/*
 * Defines a Xamarin.Forms routing effect that resolves to a platform effect by its identifier.
 */
using Android.Views;
using Android.Widget;
using SelveZo;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Plugin.SimpleAudioPlayer;
using Plugin.SimpleAudioPlayer.Abstractions;

namespace SelveZo
{
    public class HelperEffect : RoutingEffect
    {
        /// <summary>
        /// The identifier must match the platform effect's registered group and name.
        /// </summary>
        public HelperEffect() : base("XamarinDocs.HelperEffect")
        {
        }
    }
}
