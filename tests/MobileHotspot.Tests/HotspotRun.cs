using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace MobileHotspot.Tests
{
    /// <summary>
    /// Runs MobileHotspot.exe under Mono as its controller launches it, with a TcpListener in
    /// this test playing the controller. The stand-in's standard output is collected.
    /// </summary>
    internal sealed class HotspotRun : IDisposable
    {
        public const string Ssid = "Office";
        public const string Password = "secret99";
        private const int Timeout = 15000;

        /// <summary>
        /// Port 0 lets the OS pick a free port, read back from LocalEndpoint in Launch.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process = new Process();
        private TcpClient controller;
        private StreamReader fromProgram;
        private StreamWriter toProgram;

        private HotspotRun(string network)
        {
            LogDirectory = Path.Combine(Path.GetTempPath(), "hotspot-" + Guid.NewGuid().ToString("N"));
            // The listener starts before the child exists, so the program's connection is accepted
            // by the backlog even before AcceptSuccess runs.
            listener.Start();
            process.StartInfo.EnvironmentVariables["HOTSPOT_STANDIN_NETWORK"] = network;
            // A run with too few arguments logs under the application data folder.
            process.StartInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = LogDirectory;
        }

        public string LogDirectory { get; private set; }

        public string Output
        {
            get
            {
                // OutputDataReceived appends on a thread-pool thread, so reads take the same lock.
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(LogDirectory, "dorsatix_hotspot.log");
                // FileShare.ReadWrite lets this open succeed while the running program still has
                // the log open for writing; a log not yet created throws an IOException, which
                // WaitFor swallows.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// With listen false the port is chosen and then closed, so the program's connection is
        /// refused.
        /// </summary>
        public static HotspotRun Launch(string network = "online", bool listen = true)
        {
            var run = new HotspotRun(network);
            string port = ((IPEndPoint)run.listener.LocalEndpoint).Port.ToString();
            if (!listen)
            {
                run.listener.Stop();
            }

            run.Start(port, LaunchCode(Password), Ssid, Password, Base64(run.LogDirectory));
            return run;
        }

        public static HotspotRun WithArguments(params string[] arguments)
        {
            var run = new HotspotRun("online");
            run.Start(arguments);
            return run;
        }

        public static string LaunchCode(string password)
        {
            using (MD5 md5 = MD5.Create())
            {
                // MD5 of the fixed prefix followed by the UTF-8 password, as lowercase hex without
                // dashes; ProgramTests expects the uppercase form to be refused with exit code 3.
                byte[] digest = md5.ComputeHash(Encoding.UTF8.GetBytes("dorsatixprojector" + password));
                return BitConverter.ToString(digest).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Waits for the program to connect and report that the hotspot is on.</summary>
        public void AcceptSuccess()
        {
            var accept = listener.AcceptTcpClientAsync();
            // The program's first line must be "success", sent once the hotspot is on.
            Assert.True(accept.Wait(Timeout), "the program did not connect to the controller.");
            controller = accept.Result;
            fromProgram = new StreamReader(controller.GetStream(), Encoding.UTF8);
            // No byte order mark is written, so the first message starts with its own text;
            // AutoFlush sends each message at once.
            toProgram = new StreamWriter(controller.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            Assert.Equal("success", Receive());
        }

        public string Receive()
        {
            var line = fromProgram.ReadLineAsync();
            Assert.True(line.Wait(Timeout), "the controller received nothing.");
            return line.Result;
        }

        public void Send(string message)
        {
            // "\n" is written explicitly instead of WriteLine, so the terminator does not depend
            // on Environment.NewLine.
            toProgram.Write(message + "\n");
        }

        public void CloseController()
        {
            controller.Close();
        }

        /// <summary>Writes one line to the stand-in, as a Windows user or the OS would act.</summary>
        public void Command(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Polls every 100 ms for up to 15 s and returns false on timeout, leaving the assertion to
        /// the caller.
        /// </summary>
        public bool WaitFor(Func<string> source, string text)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < Timeout)
            {
                try
                {
                    if (source().Contains(text))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }

                Thread.Sleep(100);
            }

            return false;
        }

        public int WaitForExit(int milliseconds = Timeout)
        {
            Assert.True(process.WaitForExit(milliseconds), "the program did not exit.");
            // With redirected output, the parameterless wait also waits for the asynchronous
            // output handlers, so Output is complete after this returns.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Killing before closing the controller keeps a still-running program from seeing
                // the close and acting on it.
                process.Kill();
                process.WaitForExit();
            }

            if (controller != null)
            {
                controller.Close();
            }

            listener.Stop();
            process.Dispose();
            if (Directory.Exists(LogDirectory))
            {
                Directory.Delete(LogDirectory, true);
            }
        }

        private void Start(params string[] arguments)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MobileHotspot.exe");
            process.StartInfo.FileName = "mono";
            // Every argument is wrapped in double quotes so a path or SSID with spaces stays one
            // argument.
            process.StartInfo.Arguments = "\"" + program + "\"" + string.Concat(arguments.Select(argument => " \"" + argument + "\""));
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            };
            process.Start();
            // Asynchronous reading can only begin after Start; until then nothing is read into
            // Output.
            process.BeginOutputReadLine();
        }
    }
}
