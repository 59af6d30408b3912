// Plain stand-in for the Windows Runtime networking API and the Wi-Fi device. It is not the
// Windows networking stack: it holds one wired connection profile and one hotspot for the whole
// process, and prints on standard output what the device is asked to do.
using System;
using System.Threading;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace Windows.Networking
{
    /// <summary>
    /// The state that a Windows user or the OS would change. The network state starts from the
    /// HOTSPOT_STANDIN_NETWORK environment variable (online, offline, no-tethering or local;
    /// online by default). Lines read from standard input change it while the program runs:
    /// "network online|offline|no-tethering|local", "hotspot off" and "hotspot unknown".
    /// </summary>
    internal static class StandInDevice
    {
        internal static readonly ConnectionProfile Profile = new ConnectionProfile();

        private static volatile string network;
        private static int hotspotState = (int)TetheringOperationalState.Off;

        static StandInDevice()
        {
            string initial = Environment.GetEnvironmentVariable("HOTSPOT_STANDIN_NETWORK");
            network = IsNetworkState(initial) ? initial : "online";
            Thread reader = new Thread(ReadCommands);
            reader.IsBackground = true;
            reader.Start();
        }

        internal static string Network
        {
            get { return network; }
        }

        internal static TetheringOperationalState HotspotState
        {
            get { return (TetheringOperationalState)Volatile.Read(ref hotspotState); }
        }

        internal static void Configure(NetworkOperatorTetheringAccessPointConfiguration value)
        {
            Console.WriteLine("stand-in: access point configured: SSID=" + value.Ssid
                + ", passphrase=" + value.Passphrase + ", band=" + value.Band + ".");
        }

        internal static void SetHotspotState(TetheringOperationalState state, string message)
        {
            Volatile.Write(ref hotspotState, (int)state);
            Console.WriteLine("stand-in: " + message);
        }

        private static bool IsNetworkState(string value)
        {
            return value == "online" || value == "offline" || value == "no-tethering" || value == "local";
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 2)
                {
                    continue;
                }

                if (words[0] == "network" && IsNetworkState(words[1]))
                {
                    network = words[1];
                    Console.WriteLine("stand-in: network is " + network + ".");
                    NetworkInformation.RaiseNetworkStatusChanged();
                }
                else if (words[0] == "hotspot" && words[1] == "off")
                {
                    SetHotspotState(TetheringOperationalState.Off, "the OS turned the hotspot off.");
                }
                else if (words[0] == "hotspot" && words[1] == "unknown")
                {
                    SetHotspotState(TetheringOperationalState.Unknown, "the OS lost track of the hotspot.");
                }
            }
        }
    }
}
