/*
 * Keeps favorite server entries as a set, so adding one twice leaves a single entry.
 */
using System.Collections.Generic;

namespace DraneLix.Services
{
    public class FavoriteServersStore
    {
        public HashSet<string> Favorites = new HashSet<string>();
    }
}
