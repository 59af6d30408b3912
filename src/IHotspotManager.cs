/*
 * Contract for driving a Wi-Fi hotspot: access point settings, current tethering state, and
 * asynchronous start and stop.
 */
using System.Threading.Tasks;
using Windows.Networking.NetworkOperators;

namespace MobileHotspot
{
    public interface IHotspotManager
    {
        Task ConfigureSsidAndPasswordAsync(string ssid, string passphrase);

        TetheringOperationalState GetTetheringOperationalState();

        Task RunStartAsync();

        Task RunStopAsync();
    }
}
