// Plain stand-in for the Windows Runtime networking API and the Wi-Fi device: the tethering
// types that MobileHotspot uses. Every manager drives the one hotspot in StandInDevice.
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace Windows.Networking.NetworkOperators
{
    public enum TetheringCapability
    {
        Enabled,
        DisabledDueToUnknownCause
    }

    public enum TetheringOperationalState
    {
        Unknown,
        On,
        Off
    }

    public enum TetheringOperationStatus
    {
        Success
    }

    public enum TetheringWiFiBand
    {
        TwoPointFourGigahertz
    }

    public class NetworkOperatorTetheringAccessPointConfiguration
    {
        public string Ssid { get; set; }
        public string Passphrase { get; set; }
        public TetheringWiFiBand Band { get; set; }
    }

    public class NetworkOperatorTetheringOperationResult
    {
        internal NetworkOperatorTetheringOperationResult()
        {
        }

        public TetheringOperationStatus Status
        {
            // Always Success in this stub; on Windows the status can report a failure, with
            // AdditionalErrorMessage describing it.
            get { return TetheringOperationStatus.Success; }
        }

        public string AdditionalErrorMessage
        {
            get { return string.Empty; }
        }
    }

    public class NetworkOperatorTetheringClient
    {
        public string MacAddress { get; set; }
    }

    public class NetworkOperatorTetheringManager
    {
        private NetworkOperatorTetheringManager()
        {
        }

        public TetheringOperationalState TetheringOperationalState
        {
            get { return StandInDevice.HotspotState; }
        }

        public static TetheringCapability GetTetheringCapabilityFromConnectionProfile(
            ConnectionProfile profile)
        {
            return StandInDevice.Network == "no-tethering"
                ? TetheringCapability.DisabledDueToUnknownCause
                : TetheringCapability.Enabled;
        }

        public static NetworkOperatorTetheringManager CreateFromConnectionProfile(
            ConnectionProfile profile)
        {
            return new NetworkOperatorTetheringManager();
        }

        public static Task DisableNoConnectionsTimeoutAsync()
        {
            // Does nothing in this stub; on Windows it stops the hotspot from switching itself off
            // when no client is connected.
            return Task.FromResult(0);
        }

        public Task ConfigureAccessPointAsync(
            NetworkOperatorTetheringAccessPointConfiguration configuration)
        {
            StandInDevice.Configure(configuration);
            return Task.FromResult(0);
        }

        public Task<NetworkOperatorTetheringOperationResult> StartTetheringAsync()
        {
            StandInDevice.SetHotspotState(TetheringOperationalState.On, "hotspot started.");
            return Task.FromResult(new NetworkOperatorTetheringOperationResult());
        }

        public Task<NetworkOperatorTetheringOperationResult> StopTetheringAsync()
        {
            StandInDevice.SetHotspotState(TetheringOperationalState.Off, "hotspot stopped.");
            return Task.FromResult(new NetworkOperatorTetheringOperationResult());
        }
    }
}
