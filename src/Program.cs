using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace MobileHotspot
{
    internal class Program
    {
        /// <summary>
        /// Process exit codes returned by Main; RunAsync and the network readiness check pick among
        /// them.
        /// </summary>
        private const int ERR_OK = 0;
        private const int ERR_INVALID_PARAMS = 1;
        private const int ERR_INVALID_CONS = 2;
        private const int ERR_INVALID_DORSATIXCODE = 3;
        private const int ERR_OPEN_FAILED = 4;
        private const int ERR_NO_ACTIVE_PROFILE = 5;
        private const int ERR_TETHERING_CAPABILITY_DISABLED = 6;
        private const int ERR_INTERNET_ACCESS_UNAVAILABLE = 7;
        private const int ERR_TCP_CONNECTION = 8;
        private const int ERR_UNHANDLED_EXCEPTION = 9;
        private const int ERR_LOG_INITIALIZATION = 10;
        /// <summary>
        /// Total time, 90 seconds, that the startup wait allows the network to become ready before
        /// RunAsync gives up with the readiness error code.
        /// </summary>
        private const int NetworkReadyWaitTimeoutMilliseconds = 90000;
        /// <summary>
        /// Longest sleep between passes of the main loop and between readiness polls; WakeSignal
        /// can end a sleep early.
        /// </summary>
        private const int NetworkReadyRetryDelayMilliseconds = 3000;

        /// <summary>
        /// These flags are set from TCP and network event handlers and read by the main loop, so
        /// they are volatile to make each write visible to the loop's next read.
        /// </summary>
        private static volatile bool quit;
        private static volatile bool needCloseHotspot;
        /// <summary>
        /// True after the hotspot was seen On and not yet seen in any other state; while true the
        /// loop only polls the state and does not try to start again.
        /// </summary>
        private static volatile bool hotspotIsRunning;
        private static volatile bool tcpFailure;
        /// <summary>
        /// The count starts at 0 with a maximum of 1, so several releases before one wait collapse
        /// into a single wake-up; the loop's timed WaitAsync therefore works as a sleep that any
        /// event can interrupt.
        /// </summary>
        private static readonly SemaphoreSlim WakeSignal = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Lets CleanupAsync unsubscribe from the static network event only when RunAsync got far
        /// enough to subscribe.
        /// </summary>
        private static bool networkStatusHandlerRegistered;
        private static TcpClientWrapper tcpClient;
        private static HotspotManager hotspotManager;
        /// <summary>
        /// Password currently in use, kept so that a configuration message with no password part
        /// can reuse it.
        /// </summary>
        private static string accessPointPassword;

        private static async Task<int> Main(string[] args)
        {
            string logDirectoryWarning;
            // The warning cannot be logged yet because the log is not open; it is written just
            // after initialization succeeds.
            string logDirectory = ResolveLogDirectory(args, out logDirectoryWarning);
            string logPath;
            string logError;
            try
            {
                logPath = Path.Combine(logDirectory, "dorsatix_hotspot.log");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unable to resolve the log path. " + ex.GetType().Name + ": " + ex.Message);
                // Exit codes 10 are returned before any log file exists, so these failures only
                // reach standard error.
                return ERR_LOG_INITIALIZATION;
            }

            if (!AppLog.Initialize(logPath, out logError))
            {
                Console.Error.WriteLine("Unable to initialize logging. " + logError);
                return ERR_LOG_INITIALIZATION;
            }

            AppLog.Write("MobileHotspot started. Version " + typeof(Program).Assembly.GetName().Version + ".");
            AppLog.Write("log file: " + AppLog.LogFilePath + ".");
            if (!string.IsNullOrEmpty(logDirectoryWarning))
            {
                AppLog.Write(logDirectoryWarning);
            }

            int exitCode;
            try
            {
                exitCode = await RunAsync(args);
            }
            catch (Exception ex)
            {
                AppLog.Write("unhandled exception: " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
                exitCode = ERR_UNHANDLED_EXCEPTION;
            }
            finally
            {
                // Cleanup runs on normal return, early error return and unhandled exception alike,
                // and before the final log line, so its own messages still reach the log.
                await CleanupAsync();
            }

            AppLog.Write("MobileHotspot stopped with exit code " + exitCode + ".");
            AppLog.Close();
            return exitCode;
        }

        private static async Task<int> RunAsync(string[] args)
        {
            // Five arguments are needed; the fifth is the Base64 log directory, already consumed
            // by ResolveLogDirectory.
            if (args.Length < 5)
            {
                AppLog.Write("usage: MobileHotspot.exe <port> <dorsatix_code> <ssid> <password> <base64_log_directory>. Parameter count: " + args.Length + ".");
                return ERR_INVALID_PARAMS;
            }

            int port;
            if (!int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                AppLog.Write("invalid TCP port: expected a number from 1 to 65535.");
                return ERR_INVALID_PARAMS;
            }
            AppLog.Write("TCP server port: " + port + ".");

            if (!CheckDorsatixCode(args))
            {
                AppLog.Write("invalid dorsatix code.");
                return ERR_INVALID_DORSATIXCODE;
            }

            // Subscribing before the wait lets a network change wake WaitForNetworkReadyAsync at
            // once instead of after a full 3-second poll.
            NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
            networkStatusHandlerRegistered = true;
            AppLog.Write("waiting for the network to become ready.");
            NetworkReadyStatus networkStatus = await WaitForNetworkReadyAsync(true, NetworkReadyWaitTimeoutMilliseconds);
            if (!networkStatus.IsReady)
            {
                AppLog.Write("network readiness timed out: " + networkStatus.Reason);
                // On timeout the code of the last failed check is returned, for example 7 when a
                // profile can tether but has no internet access.
                return networkStatus.ErrorCode;
            }

            // The profile from the successful readiness check is the one the hotspot is bound to;
            // args[2] and args[3] are the SSID and password.
            hotspotManager = await HotspotManager.CreateAsync(networkStatus.Profile, args[2], args[3]);
            if (hotspotManager == null)
            {
                AppLog.Write("could not create the hotspot manager.");
                return ERR_INVALID_CONS;
            }

            accessPointPassword = args[3];
            tcpClient = new TcpClientWrapper();
            tcpClient.StatusChanged += OnTcpStatusChanged;
            tcpClient.MessageReceived += OnMessageReceivedAsync;
            tcpClient.ErrorOccurred += OnTcpError;
            tcpClient.Disconnected += OnTcpDisconnected;

            try
            {
                await tcpClient.ConnectAsync("127.0.0.1", port, 5000);
            }
            catch
            {
                // Any connection failure ends the run here; the hotspot has not been started yet,
                // and CleanupAsync still detaches and disposes the client.
                return ERR_TCP_CONNECTION;
            }

            while (!quit)
            {
                // Set on the previous pass when the state read Unknown; the flag is cleared even
                // if the stop failed, so a stop is retried only if Unknown is seen again.
                if (needCloseHotspot)
                {
                    await StopHotspotAfterStateLossAsync();
                    needCloseHotspot = false;
                }

                if (!hotspotIsRunning)
                {
                    // Readiness is rechecked before each start attempt because the network may
                    // have changed since startup.
                    NetworkReadyStatus readiness = GetNetworkReadyStatus(true);
                    LogNetworkReadyState(readiness);
                    if (!readiness.IsReady)
                    {
                        await WakeSignal.WaitAsync(NetworkReadyRetryDelayMilliseconds);
                        continue;
                    }

                    try
                    {
                        await hotspotManager.RunStartAsync();
                    }
                    catch (Exception ex)
                    {
                        AppLog.WriteRateLimited("hotspot-start-exception", "hotspot start threw " + ex.GetType().Name + ": " + ex.Message, TimeSpan.FromSeconds(30));
                        await WakeSignal.WaitAsync(NetworkReadyRetryDelayMilliseconds);
                        continue;
                    }

                    TetheringOperationalState started = hotspotManager.GetTetheringOperationalState();
                    LogHotspotState(started);
                    // "success" is sent once per transition to On: hotspotIsRunning stays true
                    // until a later pass sees another state, and only then can a new start send it
                    // again.
                    if (started == TetheringOperationalState.On)
                    {
                        hotspotIsRunning = true;
                        if (!await TrySendAsync("success"))
                        {
                            // A failed send has already set quit and tcpFailure, so leaving the
                            // loop returns ERR_TCP_CONNECTION.
                            break;
                        }
                    }
                }

                // The state is read again on every pass, including the pass that just started the
                // hotspot, so a hotspot that drops is noticed within one poll interval.
                TetheringOperationalState state = hotspotManager.GetTetheringOperationalState();
                LogHotspotState(state);
                if (state == TetheringOperationalState.Unknown)
                {
                    needCloseHotspot = true;
                }

                if (state != TetheringOperationalState.On)
                {
                    hotspotIsRunning = false;
                }

                await WakeSignal.WaitAsync(NetworkReadyRetryDelayMilliseconds);
            }

            // tcpFailure tells a TCP error or unexpected disconnect apart from an "exit" request;
            // both end the loop through quit.
            return tcpFailure ? ERR_TCP_CONNECTION : ERR_OK;
        }

        /// <summary>
        /// Computes an MD5 digest of a fixed prefix followed by the password argument, formats its
        /// 16 bytes as 32 lowercase hex characters and compares them ordinally with args[1], so an
        /// uppercase hex string never matches.
        /// </summary>
        private static bool CheckDorsatixCode(string[] args)
        {
            string source = "dorsatixprojector" + args[3];
            byte[] digest;
            using (MD5 md5 = MD5.Create())
            {
                digest = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
            }

            StringBuilder actual = new StringBuilder(digest.Length * 2);
            foreach (byte value in digest)
            {
                actual.Append(value.ToString("x2"));
            }

            return string.Equals(actual.ToString(), args[1], StringComparison.Ordinal);
        }

        /// <summary>
        /// Decodes args[4] from Base64 to UTF-8 text and turns it into a full path; a missing
        /// argument returns the default under the application data folder with no warning, while
        /// bad Base64, an empty or whitespace-only result or an invalid path returns the default
        /// with a warning.
        /// </summary>
        private static string ResolveLogDirectory(string[] args, out string warning)
        {
            warning = null;
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CIMHotspot", "log");
            if (args.Length < 5)
            {
                return fallback;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(args[4]);
                string decoded = Encoding.UTF8.GetString(bytes);
                if (string.IsNullOrWhiteSpace(decoded))
                {
                    throw new ArgumentException("The decoded path is empty.");
                }

                return Path.GetFullPath(decoded);
            }
            catch (Exception ex)
            {
                warning = "invalid custom log directory; using the default directory. " + ex.GetType().Name + ": " + ex.Message;
                return fallback;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the error code: no profile
        /// gives 5, tethering not Enabled gives 6, then missing connectivity gives 7. A profile
        /// with tethering disabled and only local access reports 6, not 7. Any exception from the
        /// platform calls gives 2. With requireInternetAccess false, any level except None passes.
        /// </summary>
        private static NetworkReadyStatus GetNetworkReadyStatus(bool requireInternetAccess)
        {
            NetworkReadyStatus status = new NetworkReadyStatus
            {
                IsReady = false,
                ErrorCode = ERR_OK,
                Reason = string.Empty
            };

            try
            {
                ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
                if (profile == null)
                {
                    status.ErrorCode = ERR_NO_ACTIVE_PROFILE;
                    status.Reason = "no active connection profile.";
                    return status;
                }

                TetheringCapability capability = NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile);
                NetworkConnectivityLevel connectivity = profile.GetNetworkConnectivityLevel();
                // The profile and its values are stored before the capability test, so failure
                // reasons and later logging can show them; they stay unset only when there is no
                // profile.
                status.Profile = profile;
                status.Capability = capability;
                status.Connectivity = connectivity;

                if (capability != TetheringCapability.Enabled)
                {
                    status.ErrorCode = ERR_TETHERING_CAPABILITY_DISABLED;
                    status.Reason = "tethering is unavailable for profile " + profile.ProfileName + "; capability=" + capability + ", connectivity=" + connectivity + ".";
                    return status;
                }

                if (requireInternetAccess && connectivity != NetworkConnectivityLevel.InternetAccess)
                {
                    status.ErrorCode = ERR_INTERNET_ACCESS_UNAVAILABLE;
                    status.Reason = "internet access is unavailable for profile " + profile.ProfileName + "; connectivity=" + connectivity + ".";
                    return status;
                }

                if (!requireInternetAccess && connectivity == NetworkConnectivityLevel.None)
                {
                    status.ErrorCode = ERR_INTERNET_ACCESS_UNAVAILABLE;
                    status.Reason = "network connectivity is unavailable for profile " + profile.ProfileName + ".";
                    return status;
                }

                status.IsReady = true;
                status.Reason = "network is ready; profile=" + profile.ProfileName + ", capability=" + capability + ", connectivity=" + connectivity + ".";
                return status;
            }
            catch (Exception ex)
            {
                status.ErrorCode = ERR_INVALID_CONS;
                status.Reason = "network readiness check failed: " + ex.GetType().Name + ": " + ex.Message;
                return status;
            }
        }

        /// <summary>
        /// Polls readiness until it succeeds or the time runs out, sleeping at most 3 seconds
        /// between checks or less near the end. With 88,500 ms elapsed of 90,000, the remaining
        /// 1,500 ms becomes the last wait before one more check; after that the remaining time is
        /// zero or less and the last failed status is returned.
        /// </summary>
        private static async Task<NetworkReadyStatus> WaitForNetworkReadyAsync(bool requireInternetAccess, int timeoutMilliseconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            NetworkReadyStatus status = GetNetworkReadyStatus(requireInternetAccess);
            while (!status.IsReady)
            {
                LogNetworkReadyState(status);
                int remaining = timeoutMilliseconds - (int)stopwatch.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    return status;
                }

                int waitMilliseconds = Math.Min(NetworkReadyRetryDelayMilliseconds, remaining);
                await WakeSignal.WaitAsync(waitMilliseconds);
                status = GetNetworkReadyStatus(requireInternetAccess);
            }

            LogNetworkReadyState(status);
            return status;
        }

        private static void LogNetworkReadyState(NetworkReadyStatus status)
        {
            // The key joins readiness, error code and reason, and the reason includes profile and
            // connectivity, so a change in any of them gives a different key.
            string readyKey = status.IsReady + "|" + status.ErrorCode + "|" + status.Reason;
            AppLog.WriteState("network-readiness", readyKey, status.IsReady ? status.Reason : "network is not ready: " + status.Reason);
        }

        private static void LogHotspotState(TetheringOperationalState status)
        {
            AppLog.WriteState("hotspot-state", status.ToString(), "hotspot state: " + status + ".");
        }

        /// <summary>
        /// Stops the hotspot when it reads On or Unknown. hotspotIsRunning is cleared only when the
        /// read and stop do not throw; a failure is logged at most once every 30 seconds.
        /// </summary>
        private static async Task StopHotspotAfterStateLossAsync()
        {
            try
            {
                TetheringOperationalState current = hotspotManager.GetTetheringOperationalState();
                if (current == TetheringOperationalState.On || current == TetheringOperationalState.Unknown)
                {
                    await hotspotManager.RunStopAsync();
                }

                hotspotIsRunning = false;
            }
            catch (Exception ex)
            {
                AppLog.WriteRateLimited("hotspot-stop-exception", "hotspot stop threw " + ex.GetType().Name + ": " + ex.Message, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Any send failure is treated as a lost link: the loop is told to quit with a TCP error
        /// and woken so it ends without waiting out its sleep.
        /// </summary>
        private static async Task<bool> TrySendAsync(string message)
        {
            try
            {
                await tcpClient.SendAsync(message);
                return true;
            }
            catch
            {
                tcpFailure = true;
                quit = true;
                ReleaseWakeSignal();
                return false;
            }
        }

        /// <summary>
        /// Handles the exact strings "exit" and "keepalive" first; any other text holding "@@" is
        /// read as an SSID and password update, and everything else is logged as unknown at most
        /// once a minute.
        /// </summary>
        private static async Task OnMessageReceivedAsync(string message)
        {
            if (string.Equals(message, "exit", StringComparison.Ordinal))
            {
                AppLog.Write("received shutdown request.");
                quit = true;
                ReleaseWakeSignal();
                return;
            }

            if (string.Equals(message, "keepalive", StringComparison.Ordinal))
            {
                await TrySendAsync("keepalive");
                return;
            }

            if (message.IndexOf("@@", StringComparison.Ordinal) >= 0)
            {
                // Every "@@" is removed, then the text is split at the first "##" only. For
                // example, "@@Net##pa##ss" gives SSID "Net" and password "pa##ss". Without "##"
                // the whole text becomes the SSID and the current password is kept.
                string[] values = message.Replace("@@", string.Empty).Split(new[] { "##" }, 2, StringSplitOptions.None);
                string ssid = values[0];
                // The current password is kept only when no "##" separator is present. An empty
                // text after "##" is passed through unchanged.
                string password = values.Length == 2 ? values[1] : accessPointPassword;
                try
                {
                    await hotspotManager.ConfigureSsidAndPasswordAsync(ssid, password);
                    // The stored password changes only after the manager accepted the new
                    // settings, so a failed update leaves the previous password for the next
                    // message to reuse.
                    accessPointPassword = password;
                }
                catch (Exception ex)
                {
                    AppLog.WriteRateLimited("hotspot-configuration-update-failure", "hotspot configuration update failed: " + ex.GetType().Name + ": " + ex.Message, TimeSpan.FromMinutes(1));
                }

                return;
            }

            AppLog.WriteRateLimited("unknown-tcp-message", "received an unrecognized TCP command.", TimeSpan.FromMinutes(1));
        }

        private static void OnNetworkStatusChanged(object sender)
        {
            // Only logs the new readiness; the woken loop does its own check before acting on it.
            NetworkReadyStatus status = GetNetworkReadyStatus(true);
            LogNetworkReadyState(status);
            ReleaseWakeSignal();
        }

        private static void OnTcpStatusChanged(string message)
        {
            // Status messages that mention keepalive, in any letter case, are not written to the
            // log.
            if (message.IndexOf("keepalive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            AppLog.Write("[tcp] " + message);
        }

        private static void OnTcpError(Exception ex)
        {
            AppLog.Write("[tcp] " + ex.GetType().Name + ": " + ex.Message);
            tcpFailure = true;
            quit = true;
            ReleaseWakeSignal();
        }

        private static void OnTcpDisconnected()
        {
            // When quit is already set, for example after "exit", a disconnect is expected and is
            // not counted as a TCP failure.
            if (!quit)
            {
                AppLog.Write("[tcp] server disconnected.");
                tcpFailure = true;
                quit = true;
            }

            ReleaseWakeSignal();
        }

        /// <summary>
        /// Releasing when the count is already 1 throws SemaphoreFullException, which is ignored
        /// because a wake-up is already pending.
        /// </summary>
        private static void ReleaseWakeSignal()
        {
            try
            {
                WakeSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }

        /// <summary>
        /// Setting quit first makes a disconnect seen during cleanup count as expected. The hotspot
        /// is stopped only when it reads On or Unknown, and a failure there is logged without
        /// stopping the rest of cleanup.
        /// </summary>
        private static async Task CleanupAsync()
        {
            quit = true;
            if (networkStatusHandlerRegistered)
            {
                NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                networkStatusHandlerRegistered = false;
            }

            if (hotspotManager != null)
            {
                try
                {
                    TetheringOperationalState state = hotspotManager.GetTetheringOperationalState();
                    if (state == TetheringOperationalState.On || state == TetheringOperationalState.Unknown)
                    {
                        AppLog.Write("stopping hotspot during process cleanup.");
                        await hotspotManager.RunStopAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("hotspot cleanup failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            if (tcpClient != null)
            {
                // Handlers are removed before Disconnect, so any events raised while disconnecting
                // reach no handler in this class.
                tcpClient.StatusChanged -= OnTcpStatusChanged;
                tcpClient.MessageReceived -= OnMessageReceivedAsync;
                tcpClient.ErrorOccurred -= OnTcpError;
                tcpClient.Disconnected -= OnTcpDisconnected;
                tcpClient.Disconnect();
                tcpClient.Dispose();
                tcpClient = null;
            }
        }

        /// <summary>
        /// Result of one readiness check: ErrorCode stays ERR_OK when IsReady is true, and Profile,
        /// Capability and Connectivity remain unset when no profile was found or the check threw
        /// before reading them.
        /// </summary>
        private sealed class NetworkReadyStatus
        {
            public bool IsReady { get; set; }
            public ConnectionProfile Profile { get; set; }
            public TetheringCapability Capability { get; set; }
            public NetworkConnectivityLevel Connectivity { get; set; }
            public int ErrorCode { get; set; }
            public string Reason { get; set; }
        }
    }
}
