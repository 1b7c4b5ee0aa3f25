/*
 * Compares Locale values by language, country and name, so they can serve as keys in hash-based
 * collections.
 */
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public class LocaleComparer : IEqualityComparer<Locale>
    {
        public bool Equals(Locale x, Locale y)
        {
            // Same reference, or both null, counts as equal.
            if (x == y)
                return true;
            if (x == null || y == null)
                return false;
            return x.Language == y.Language &&
                   x.Country == y.Country &&
                   x.Name == y.Name;
        }

        public int GetHashCode(Locale obj)
        {
            if (obj == null)
                return 0;
            // Country is left out of the hash, so locales that differ only by country collide but
            // are still told apart by Equals.
            return obj.Language.GetHashCode() ^
                   (obj.Name == null ? 0 : obj.Name.GetHashCode());
        }
    }
}
