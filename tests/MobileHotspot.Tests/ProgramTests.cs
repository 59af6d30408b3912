using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MobileHotspot.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void LaunchLogsConfiguresTheAccessPointAndReportsSuccess()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                Assert.True(File.Exists(Path.Combine(run.LogDirectory, "dorsatix_hotspot.log")));
                Assert.True(run.WaitFor(() => run.Output, "SSID=Office, passphrase=secret99,"));
            }
        }

        [Fact]
        public void KeepaliveIsAnswered()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                run.Send("keepalive");
                // The program answers "keepalive" by sending the same word back.
                Assert.Equal("keepalive", run.Receive());
            }
        }

        [Fact]
        public void AccessPointCommandChangesSsidAndPassword()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                // "@@Solo" has no "##", so only the SSID changes and the launch password stays.
                run.Send("@@Solo");
                Assert.True(run.WaitFor(() => run.Output, "SSID=Solo, passphrase=secret99,"));
                // Split at the first "##": SSID "Net", passphrase "pa##ss", the later "##" kept as
                // part of the password.
                run.Send("@@Net##pa##ss");
                Assert.True(run.WaitFor(() => run.Output, "SSID=Net, passphrase=pa##ss,"));
                // The passphrase set by the previous command, not the launch password, is the one
                // kept.
                run.Send("@@Again");
                Assert.True(run.WaitFor(() => run.Output, "SSID=Again, passphrase=pa##ss,"));
            }
        }

        [Fact]
        public void ExitStopsTheHotspotAndEndsWithZero()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                run.Send("exit");
                Assert.Equal(0, run.WaitForExit());
                Assert.True(run.WaitFor(() => run.Output, "hotspot stopped."));
            }
        }

        [Fact]
        public void ControllerClosingStopsTheHotspotAndEndsWithEight()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                // Losing the controller stops the hotspot and gives exit code 8, unlike "exit",
                // which gives 0.
                run.CloseController();
                Assert.Equal(8, run.WaitForExit());
                Assert.True(run.WaitFor(() => run.Output, "hotspot stopped."));
            }
        }

        [Fact]
        public void NoControllerEndsWithEight()
        {
            // Nothing is listening, so the connection fails and the program ends with 8 without
            // reporting success.
            using (var run = HotspotRun.Launch(listen: false))
            {
                Assert.Equal(8, run.WaitForExit());
            }
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            string code = HotspotRun.LaunchCode(HotspotRun.Password);
            string directory = Path.Combine(Path.GetTempPath(), "hotspot-" + Guid.NewGuid().ToString("N"));
            string log = HotspotRun.Base64(directory);
            string file = Path.GetTempFileName();
            try
            {
                // Only four arguments, with no log directory, gives exit code 1; HotspotRun's
                // XDG_CONFIG_HOME catches any log such a run writes.
                Assert.Equal(1, ExitCode("1", code, "Office", HotspotRun.Password));
                Assert.Equal(1, ExitCode("0", code, "Office", HotspotRun.Password, log));
                // Ports 0 and 70000 lie outside 1 to 65535 and are refused with 1.
                Assert.Equal(1, ExitCode("70000", code, "Office", HotspotRun.Password, log));
                // The launch code is compared case-sensitively: the uppercase hex of the right
                // digest gives 3.
                Assert.Equal(3, ExitCode("1", code.ToUpperInvariant(), "Office", HotspotRun.Password, log));
                string underFile = HotspotRun.Base64(Path.Combine(file, "log"));
                // The log directory would lie under a regular file, so it cannot be created and
                // the program ends with 10.
                Assert.Equal(10, ExitCode("1", code, "Office", HotspotRun.Password, underFile));
            }
            finally
            {
                File.Delete(file);
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void NetworkComingOnlineWakesTheWait()
        {
            using (var run = HotspotRun.Launch("offline"))
            {
                // While offline the program logs that it has no profile and waits.
                Assert.True(run.WaitFor(() => run.Log, "no active connection profile."));
                var stopwatch = Stopwatch.StartNew();
                run.Command("network online");
                run.AcceptSuccess();
                // Success within 10 s of the network change shows the wait ends on
                // NetworkStatusChanged.
                Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 10000);
            }
        }

        [Fact]
        public void NetworkWithoutTetheringEndsWithSixAfterTheWait()
        {
            using (var run = HotspotRun.Launch("no-tethering"))
            {
                var stopwatch = Stopwatch.StartNew();
                // When tethering is refused, the program keeps trying for a while and then exits
                // with 6, between 85 and 120 s after launch.
                Assert.Equal(6, run.WaitForExit(120000));
                Assert.InRange(stopwatch.ElapsedMilliseconds, 85000, 120000);
            }
        }

        [Fact]
        public void HotspotTurnedOffIsStartedAgain()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                run.Command("hotspot off");
                // The program notices the hotspot is off, starts it again and reports "success" a
                // second time.
                Assert.Equal("success", run.Receive());
            }
        }

        [Fact]
        public void HotspotInUnknownStateIsStoppedThenStartedAgain()
        {
            using (var run = HotspotRun.Launch())
            {
                run.AcceptSuccess();
                run.Command("hotspot unknown");
                Assert.Equal("success", run.Receive());
                string stopThenStart = string.Join(Environment.NewLine,
                    "stand-in: the OS lost track of the hotspot.",
                    "stand-in: hotspot stopped.",
                    "stand-in: hotspot started.");
                Assert.True(run.WaitFor(() => run.Output, stopThenStart), run.Output);
            }
        }

        private static int ExitCode(params string[] arguments)
        {
            using (var run = HotspotRun.WithArguments(arguments))
            {
                return run.WaitForExit();
            }
        }
    }
}
