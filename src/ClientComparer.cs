/*
 * Treats two tethering clients as the same when their MAC address strings match ignoring case, for
 * use in hashed collections and equality-based queries.
 */
using System;
using System.Collections.Generic;
using Windows.Networking.NetworkOperators;

namespace MobileHotspot
{
    public class ClientComparer : IEqualityComparer<NetworkOperatorTetheringClient>
    {
        public bool Equals(NetworkOperatorTetheringClient x, NetworkOperatorTetheringClient y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return string.Equals(x.MacAddress, y.MacAddress, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(NetworkOperatorTetheringClient obj)
        {
            // A null client or MAC hashes to 0; two clients with null MACs also compare equal,
            // keeping hash and equality consistent.
            if (obj == null || obj.MacAddress == null)
            {
                return 0;
            }

            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.MacAddress);
        }
    }
}
