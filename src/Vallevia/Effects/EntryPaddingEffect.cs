using Xamarin.Forms;

namespace ValleviaTintEffect
{
    /// <summary>
    /// Innenabstand/Rahmen eines Entry (RoutingEffect, Plattformteil "Vallevia.EntryPaddingEffect")
    /// </summary>
    public class EntryPaddingEffect : RoutingEffect
    {
        /// <summary>
        /// Innenabstand setzen
        /// </summary>
        public bool bSet { get; set; }

        /// <summary>
        /// Rahmenfarbe setzen
        /// </summary>
        public bool bSetColors { get; set; }

        /// <summary>
        /// Rahmenfarbe
        /// </summary>
        public Color BorderColor { get; set; }

        public EntryPaddingEffect() : base("Vallevia.EntryPaddingEffect")
        {
        }
    }
}
