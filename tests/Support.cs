using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrideTra.Core.Fiscal;
using BrideTra.Core.Storage;
using BrideTra.Inpos;
using Newtonsoft.Json.Linq;
using Xunit;

// The register stand-in's state file and the program's data folder are shared by the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrideTra.Tests
{
    internal static class Paths
    {
        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "selneno-server", "server.py")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public static string Temp()
        {
            // A new GUID per call gives each caller its own folder, so stores and state files from
            // different tests never meet.
            var dir = Path.Combine(Path.GetTempPath(), "bridetra-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener stops at once and only the
            // number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The register stand-in on a fresh state file, reached through the program's InposExtDevice.</summary>
    internal sealed class Register : IRunnerHost, IDisposable
    {
        public const string Serial = "T60008670445";
        public readonly string StateFile = Path.Combine(Paths.Temp(), "register.json");
        public readonly InposExtDevice Device = new InposExtDevice(() => 2000);
        public readonly DeviceSession Session;
        public readonly MemoryJobJournal Journal = new MemoryJobJournal();
        /// <summary>
        /// Short waits keep busy, reconnect, card and paper retries within a few seconds.
        /// </summary>
        public readonly RunnerOptions Options = new RunnerOptions { BusyRetrySeconds = 2, ReconnectWaitSeconds = 1, CardTimeoutSeconds = 3, PaperWaitSeconds = 3 };
        public readonly List<string> Lines = new List<string>();
        public readonly int Port = Paths.FreePort();

        public Register(Action<JObject> state = null)
        {
            Environment.SetEnvironmentVariable("INPOS_STUB_STATE", StateFile);
            if (state != null)
            {
                var register = JObject.FromObject(new InposExt.Net.Register());
                state(register);
                File.WriteAllText(StateFile, register.ToString());
            }
            // Session lines land in the same Lines list as status and log messages.
            Session = new DeviceSession(Device, Lines.Add);
        }

        public int Connect(string serial = Serial, int applicationNo = 1)
            => Session.Connect(new ConnectionPlan { ListenIp = "127.0.0.1", Port = Port, ApplicationNo = applicationNo }, serial);

        /// <summary>
        /// Session.Tables is read when the runner is made, so make it after Connect; the serial is
        /// read through a delegate each time.
        /// </summary>
        public SaleRunner Runner() => new SaleRunner(Device, Journal, this, Options, Session.Tables, () => Session.Serial) { CashierName = () => "kasa1" };

        public JObject State => JObject.Parse(File.ReadAllText(StateFile));

        void IRunnerHost.Status(string message) => Lines.Add(message);
        void IRunnerHost.Log(string message) => Lines.Add(message);
        /// <summary>
        /// Waits at most 50 ms whatever is asked, keeping runner pauses short; returns false once
        /// the token is cancelled.
        /// </summary>
        bool IRunnerHost.Wait(int milliseconds, CancellationToken token) => !token.WaitHandle.WaitOne(Math.Min(milliseconds, 50));

        public void Dispose()
        {
            Session.Disconnect();
            Environment.SetEnvironmentVariable("INPOS_STUB_STATE", null);
        }
    }

    /// <summary>The SelneNo stand-in server, on a copy of its seed data.</summary>
    internal sealed class Cloud : IDisposable
    {
        public readonly string Data = Paths.Temp();
        public readonly int Port = Paths.FreePort();
        private Process _server;

        public Cloud(int devicePort = 59000)
        {
            // Copies the seed, points the merkez branch's first device at the given port, and
            // creates the jobs folder Drop writes into before the server starts.
            foreach (var file in Directory.GetFiles(Path.Combine(Paths.Root, "stubs", "selneno-server", "seed")))
                File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
            var branches = JObject.Parse(File.ReadAllText(Path.Combine(Data, "branches.json")));
            branches["merkez"]["devices"][0]["port"] = devicePort;
            File.WriteAllText(Path.Combine(Data, "branches.json"), branches.ToString());
            Directory.CreateDirectory(Path.Combine(Data, "jobs"));
            Start();
        }

        public string Url => "http://127.0.0.1:" + Port + "/api/";

        public void Start()
        {
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Paths.Root, "stubs", "selneno-server", "server.py")}\" --port {Port} --data \"{Data}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Reads one line of the server's output before returning, so a test does not call the
            // API before the server has printed it.
            _server.StandardOutput.ReadLine();
        }

        public void Restart()
        {
            // Same data folder and port, so dropped jobs and written results persist across the
            // restart.
            Stop();
            Start();
        }

        /// <summary>
        /// The file is named after the jobId inside the JSON.
        /// </summary>
        public void Drop(string jobJson) => File.WriteAllText(Path.Combine(Data, "jobs", (string)JObject.Parse(jobJson)["jobId"] + ".json"), jobJson);

        public string Result(string jobId)
        {
            var path = Path.Combine(Data, "results", jobId + ".json");
            // Null means the server has written no result for that job yet.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private void Stop()
        {
            // Kills only a running process, then waits for it to exit before returning.
            if (_server != null && !_server.HasExited) _server.Kill();
            _server?.WaitForExit();
        }

        public void Dispose() => Stop();
    }

    internal static class Jobs
    {
        /// <summary>A sale of the given lines (title, quantity, unit, vat) and payments (type, amount).</summary>
        public static string Sale(string id, object[][] items, object[][] payments, Action<JObject> more = null)
        {
            var job = new JObject
            {
                ["jobId"] = id,
                ["brand"] = "inpos",
                ["serial"] = Register.Serial,
                ["items"] = new JArray(Array.ConvertAll(items, i => (object)new JObject { ["title"] = (string)i[0], ["quantity"] = Convert.ToDecimal(i[1]), ["unitAmount"] = Convert.ToInt64(i[2]), ["taxRate"] = Convert.ToInt32(i[3]) })),
                ["payments"] = new JArray(Array.ConvertAll(payments, p => (object)new JObject { ["type"] = (string)p[0], ["amount"] = Convert.ToInt64(p[1]) })),
            };
            // The optional editor runs on the finished object, so it can override any field.
            more?.Invoke(job);
            return job.ToString();
        }

        /// <summary>
        /// One bread line of 1000 at rate 100, paid in full with the given payment type; the base
        /// job the rule tests edit.
        /// </summary>
        public static string Bread(string id, string payment = "cash") => Sale(id, new[] { new object[] { "Ekmek", 1, 1000, 100 } }, new[] { new object[] { payment, 1000 } });
    }
}
