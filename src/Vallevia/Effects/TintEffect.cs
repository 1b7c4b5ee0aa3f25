using Xamarin.Forms;

namespace ValleviaTintEffect
{
    /// <summary>
    /// Tönungs-Effekt der Vallevia-Effektbibliothek (RoutingEffect, Plattformteil "Vallevia.TintEffect")
    /// </summary>
    public class TintEffect : RoutingEffect
    {
        public TintEffect() : base("Vallevia.TintEffect")
        {
        }
    }
}
