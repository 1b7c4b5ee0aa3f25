using Xamarin.Forms;

namespace ValleviaShadowEffect
{
    /// <summary>
    /// Schatten-Effekt der Vallevia-Effektbibliothek (RoutingEffect, Plattformteil "Vallevia.ShadowEffect")
    /// </summary>
    public class ShadowEffect : RoutingEffect
    {
        public ShadowEffect() : base("Vallevia.ShadowEffect")
        {
        }
    }
}
