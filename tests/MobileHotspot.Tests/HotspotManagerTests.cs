using System;
using System.IO;
using Windows.Networking.NetworkOperators;
using Xunit;

namespace MobileHotspot.Tests
{
    [Collection("AppLog")]
    public class HotspotManagerTests
    {
        [Fact]
        public void CreateSelectsTheConnectedProfileAndConfiguresIt()
        {
            TextWriter previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                HotspotManager manager = HotspotManager.CreateAsync("Lab", "labpass1").Result;
                Assert.NotNull(manager);
                Assert.Contains("SSID=Lab, passphrase=labpass1,", output.ToString());
            }
            finally
            {
                Console.SetOut(previous);
            }
        }

        [Fact]
        public void MacAddressesDifferingInCaseAreOneDevice()
        {
            var comparer = new ClientComparer();
            var upper = new NetworkOperatorTetheringClient { MacAddress = "AA:BB:CC:DD:EE:0F" };
            var lower = new NetworkOperatorTetheringClient { MacAddress = "aa:bb:cc:dd:ee:0f" };
            var other = new NetworkOperatorTetheringClient { MacAddress = "aa:bb:cc:dd:ee:10" };

            // Equal hash codes are needed as well, or hashed collections would keep both spellings
            // as separate clients.
            Assert.True(comparer.Equals(upper, lower));
            Assert.Equal(comparer.GetHashCode(upper), comparer.GetHashCode(lower));
            Assert.False(comparer.Equals(upper, other));
        }
    }
}
