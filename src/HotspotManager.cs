/*
 * Wraps the Windows tethering manager for one connection profile to configure, start and stop a
 * Wi-Fi hotspot and log each outcome. The simplest CreateAsync picks a connected profile, the next
 * builds a 2.4 GHz access-point configuration from SSID and passphrase and logs the adapter type,
 * and the last creates the tethering manager, disables the no-client timeout and applies the
 * configuration. The private constructor means instances, and their tethering manager, come only
 * from CreateAsync. Only SSID and password updates are serialized by the semaphore; start and stop
 * calls are not.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace MobileHotspot
{
    public class HotspotManager : IHotspotManager
    {
        /// <summary>
        /// Admits one configuration update at a time; a second caller waits until the first
        /// finishes or fails.
        /// </summary>
        private readonly SemaphoreSlim configurationLock = new SemaphoreSlim(1, 1);
        private NetworkOperatorTetheringManager tetheringManager;

        private HotspotManager()
        {
        }

        /// <summary>
        /// Yields null, not an exception, when no connected profile exists, because the next
        /// overload turns a null profile into a null result.
        /// </summary>
        public static async Task<HotspotManager> CreateAsync(string ssid, string passphrase)
        {
            var profile = await SelectBestProfileAsync();
            return await CreateAsync(profile, ssid, passphrase);
        }

        public static async Task<HotspotManager> CreateAsync(
            ConnectionProfile profile, string ssid, string passphrase)
        {
            // Unlike the overload taking a configuration, a null profile here returns null instead
            // of throwing.
            if (profile == null)
            {
                return null;
            }

            var configuration = new NetworkOperatorTetheringAccessPointConfiguration();
            configuration.Ssid = ssid;
            configuration.Passphrase = passphrase;
            configuration.Band = TetheringWiFiBand.TwoPointFourGigahertz;

            var adapter = profile.NetworkAdapter;
            // Turns the adapter's IANA interface type number into a log line; unlisted types are
            // logged by number and still used.
            switch (adapter.IanaInterfaceType)
            {
                case 6:
                    AppLog.Write("hotspot connection is based on Ethernet.");
                    break;
                case 71:
                    AppLog.Write("hotspot connection is based on Wi-Fi.");
                    break;
                case 243:
                    AppLog.Write("hotspot connection is based on cellular (3G/4G).");
                    break;
                case 244:
                    AppLog.Write("hotspot connection is based on cellular (4G/5G).");
                    break;
                default:
                    AppLog.Write("unknown network adapter type: " + adapter.IanaInterfaceType + ".");
                    break;
            }

            return await CreateAsync(profile, configuration);
        }

        public static async Task<HotspotManager> CreateAsync(
            ConnectionProfile profile,
            NetworkOperatorTetheringAccessPointConfiguration configuration)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            var instance = new HotspotManager();
            instance.tetheringManager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);

            try
            {
                // Allow the hotspot to remain active after its clients disconnect.
                await NetworkOperatorTetheringManager.DisableNoConnectionsTimeoutAsync();
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so creation goes on with the default
                // timeout behaviour.
                AppLog.Write(
                    "could not disable the no-client timeout; continuing with the Windows default. " +
                    ex.GetType().Name + ": " + ex.Message);
            }

            AppLog.Write("configuring hotspot on profile " + profile.ProfileName + ".");
            // Exceptions from applying the configuration propagate, so no instance is returned
            // when it fails.
            await instance.tetheringManager.ConfigureAccessPointAsync(configuration);
            AppLog.Write("hotspot configuration completed.");
            return instance;
        }

        /// <summary>
        /// The semaphore is released in finally even if applying throws; success is logged at most
        /// once a minute so frequent updates don't flood the log.
        /// </summary>
        public async Task ConfigureSsidAndPasswordAsync(string ssid, string passphrase)
        {
            var configuration = new NetworkOperatorTetheringAccessPointConfiguration();
            configuration.Ssid = ssid;
            configuration.Passphrase = passphrase;
            configuration.Band = TetheringWiFiBand.TwoPointFourGigahertz;

            await configurationLock.WaitAsync();
            try
            {
                await tetheringManager.ConfigureAccessPointAsync(configuration);
                AppLog.WriteRateLimited(
                    "hotspot-configuration-update",
                    "hotspot SSID and password were updated.",
                    TimeSpan.FromMinutes(1));
            }
            finally
            {
                configurationLock.Release();
            }
        }

        public TetheringOperationalState GetTetheringOperationalState()
        {
            return tetheringManager.TetheringOperationalState;
        }

        /// <summary>
        /// WriteState keyed per operation logs repeated identical outcomes once; a failure whose
        /// text changes logs again, as does success after failure. Exceptions from the start call
        /// propagate.
        /// </summary>
        public async Task RunStartAsync()
        {
            var result = await tetheringManager.StartTetheringAsync();
            if (result.Status == TetheringOperationStatus.Success)
            {
                AppLog.WriteState("hotspot-start-result", result.Status.ToString(),
                    "hotspot start succeeded.");
                return;
            }

            string error = GetOperationError(result);
            AppLog.WriteState("hotspot-start-result", error, "hotspot start failed: " + error + ".");
        }

        /// <summary>
        /// Uses its own state key, so stop outcomes are deduplicated independently of start
        /// outcomes.
        /// </summary>
        public async Task RunStopAsync()
        {
            var result = await tetheringManager.StopTetheringAsync();
            if (result.Status == TetheringOperationStatus.Success)
            {
                AppLog.WriteState("hotspot-stop-result", result.Status.ToString(),
                    "hotspot stop succeeded.");
                return;
            }

            string error = GetOperationError(result);
            AppLog.WriteState("hotspot-stop-result", error, "hotspot stop failed: " + error + ".");
        }

        /// <summary>
        /// Tries filters from strictest to loosest: connected unrestricted Wi-Fi, then any
        /// connected unrestricted profile, then any connected profile. The first filter with a
        /// match wins even if a looser one would find a stronger signal.
        /// </summary>
        private static async Task<ConnectionProfile> SelectBestProfileAsync()
        {
            AppLog.Write("selecting the best network profile.");

            var filters = new[]
            {
                new ConnectionProfileFilter
                {
                    IsConnected = true,
                    IsWlanConnectionProfile = true,
                    NetworkCostType = NetworkCostType.Unrestricted
                },
                new ConnectionProfileFilter
                {
                    IsConnected = true,
                    NetworkCostType = NetworkCostType.Unrestricted
                },
                new ConnectionProfileFilter
                {
                    IsConnected = true
                }
            };

            foreach (var filter in filters)
            {
                var profiles = await NetworkInformation.FindConnectionProfilesAsync(filter);
                // Highest signal bars first; a profile reporting no bar count compares lowest and
                // comes last.
                var profile = profiles
                    .OrderByDescending(item => item.GetSignalBars())
                    .FirstOrDefault();
                if (profile != null)
                {
                    AppLog.Write("selected a connected network profile.");
                    return profile;
                }
            }

            AppLog.Write("no connected network profile was found.");
            return null;
        }

        /// <summary>
        /// Gives the status name alone, or "Status: message" when the extra message has text; this
        /// string is also the WriteState state, so a changed message counts as a new state.
        /// </summary>
        private static string GetOperationError(
            NetworkOperatorTetheringOperationResult result)
        {
            if (string.IsNullOrWhiteSpace(result.AdditionalErrorMessage))
            {
                return result.Status.ToString();
            }

            return result.Status.ToString() + ": " + result.AdditionalErrorMessage;
        }
    }
}
