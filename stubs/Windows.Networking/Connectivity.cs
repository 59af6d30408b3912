// Plain stand-in for the Windows Runtime networking API and the Wi-Fi device: the connectivity
// types that MobileHotspot uses, answered from the state in StandInDevice.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public enum NetworkConnectivityLevel
    {
        None,
        LocalAccess,
        InternetAccess
    }

    public enum NetworkCostType
    {
        Unknown,
        Unrestricted
    }

    public static class NetworkInformation
    {
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        /// <summary>
        /// Null when the stand-in network is offline, as Windows reports no internet profile.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return StandInDevice.Network == "offline" ? null : StandInDevice.Profile;
        }

        /// <summary>
        /// The one wired profile is returned when it meets the filter. A filter property left at
        /// its default filters nothing.
        /// </summary>
        public static Task<IReadOnlyList<ConnectionProfile>> FindConnectionProfilesAsync(
            ConnectionProfileFilter filter)
        {
            ConnectionProfile profile = StandInDevice.Profile;
            bool matches = (!filter.IsConnected || GetInternetConnectionProfile() != null)
                && !filter.IsWlanConnectionProfile
                && (filter.NetworkCostType == NetworkCostType.Unknown
                    || filter.NetworkCostType == NetworkCostType.Unrestricted);
            IReadOnlyList<ConnectionProfile> profiles =
                matches ? new[] { profile } : new ConnectionProfile[0];
            return Task.FromResult(profiles);
        }

        internal static void RaiseNetworkStatusChanged()
        {
            NetworkStatusChangedEventHandler handler = NetworkStatusChanged;
            if (handler != null)
            {
                handler(null);
            }
        }
    }

    public class ConnectionProfileFilter
    {
        public bool IsConnected { get; set; }
        public bool IsWlanConnectionProfile { get; set; }
        public NetworkCostType NetworkCostType { get; set; }
    }

    /// <summary>
    /// A wired connection: IANA type 6, unrestricted cost and no signal bars.
    /// </summary>
    public class ConnectionProfile
    {
        private readonly NetworkAdapter adapter = new NetworkAdapter();

        internal ConnectionProfile()
        {
        }

        public string ProfileName
        {
            get { return "Wired connection"; }
        }

        public NetworkAdapter NetworkAdapter
        {
            get { return adapter; }
        }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return StandInDevice.Network == "local"
                ? NetworkConnectivityLevel.LocalAccess
                : NetworkConnectivityLevel.InternetAccess;
        }

        public byte? GetSignalBars()
        {
            return null;
        }
    }

    public class NetworkAdapter
    {
        internal NetworkAdapter()
        {
        }

        public uint IanaInterfaceType
        {
            get { return 6; }
        }
    }
}
