/*
 * Holds favorite server keys in a public mutable set, so duplicates collapse.
 */
using System.Collections.Generic;

namespace DraneLix.Services.stores
{
    public class FavoriteServersStore
    {
        public HashSet<string> Favorites = new HashSet<string>();
    }
}
