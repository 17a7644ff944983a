using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using HPUpdate;
using SolutionFinder;
using Xunit;

// SolutionFinder saves to one path for every run: its tests must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolutionFinder.Tests
{
    /// <summary>
    /// Starts the IdfService stand-in once for the tests of a class.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly int Port = Harness.FreePort();
        private readonly Process _service;

        public StandIn()
        {
            _service = Process.Start(new ProcessStartInfo("mono", "IdfService.exe " + Port) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString("http://127.0.0.1:" + Port + "/");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/ediags"; }
        }

        public void Dispose()
        {
            _service.Kill();
        }
    }

    /// <summary>
    /// A temporary HOME and MONO_REGISTRY_PATH holding devices, and SolutionFinder.exe run as a child process against them.
    /// </summary>
    public sealed class Harness
    {
        public static readonly string ResultFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IXVEVO\\IXVEVO Support Framework\\Devices\\IDFResult.json";
        public static readonly string StatusFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IXVEVO\\IXVEVO Support Framework\\Devices\\Status.json";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "sf-" + Guid.NewGuid().ToString("N"));
        public string IdfUrl;
        public string Runtime = "mono";
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

        public Harness(string idfUrl)
        {
            IdfUrl = idfUrl;
            Directory.CreateDirectory(Root);
            File.Delete(ResultFile);
            File.Delete(StatusFile);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port. The listener is stopped so
            // the caller can bind the port, or leave it unbound as an address that refuses
            // connections.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Registers a device in HKLM (machine) or HKCU; values are name, value pairs.</summary>
        public void Device(bool machine, string serial, params string[] values)
        {
            string key = machine
                ? Path.Combine(Root, "machine", "LocalMachine", "software", "ixvevo", "hpactivesupport", "devices", serial)
                : Path.Combine(Root, ".mono", "registry", "CurrentUser", "software", "ixvevo", "hpsf", "devices", serial);
            Directory.CreateDirectory(key);
            string xml = "<values>\n";
            for (int i = 0; i < values.Length; i += 2)
            {
                xml += "<value name=\"" + values[i] + "\" type=\"string\">" + values[i + 1] + "</value>\n";
            }
            File.WriteAllText(Path.Combine(key, "values.xml"), xml + "</values>\n");
        }

        public Process Start(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolutionFinder.exe");
            // Each argument is wrapped in quotes, so an empty string still reaches SolutionFinder
            // as its own positional argument.
            ProcessStartInfo info = new ProcessStartInfo(Runtime, "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Root,
            };
            info.EnvironmentVariables["HOME"] = Root;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "machine");
            info.EnvironmentVariables["IDF_SERVER_URL"] = IdfUrl;
            // These are applied last, so a test's Variables override HOME or any other value set
            // above.
            foreach (var pair in Variables)
            {
                info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            return Process.Start(info);
        }

        public int Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                Assert.True(process.WaitForExit(60000), "SolutionFinder did not end");
                return process.ExitCode;
            }
        }

        public static List<IDFSaveResult> Read(string file)
        {
            return new JavaScriptSerializer().Deserialize<List<IDFSaveResult>>(DataProtectUtil.Decrypt(File.ReadAllText(file)));
        }
    }
}
