/*
 * Builds a separate run for each test: a temp root, a free loopback port for the server process,
 * and a private copy of the built service whose config points at that server, a data folder under
 * the root and a unique service id. The constructor starts the server and prepares the service.
 * The test then calls StartService, talks to the service through Client over a pipe named after
 * the service id, and may stop either process. Dispose kills whatever still runs and deletes the
 * root. Starts and job states are awaited by polling through WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CoreWCF.Channels;
using DentalShareServiceInterface;

namespace DentalShareService.Tests
{
    /// <summary>
    /// Runs the server stand-in and the service (console mode) each in its own process, as the README
    /// starts them, in a temp folder of their own, and calls the service over its pipe.
    /// </summary>
    internal sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Located by walking up from the test binaries to the folder that holds
        /// src/DentalShareService.csproj; the service and server builds are found relative to it.
        /// </summary>
        private static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// The test binaries sit in bin/&lt;configuration&gt;/net10.0, so the parent folder's name,
        /// for example Release, picks the same configuration's builds of the service and server.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        private Process _server;
        private Process _service;
        /// <summary>
        /// Collects the service's stdout and stderr; process events append from other threads, so
        /// every access locks it.
        /// </summary>
        private readonly StringBuilder _serviceOutput = new StringBuilder();

        public TestEnvironment(params (string name, string value)[] settings)
        {
            Root = Directory.CreateTempSubdirectory("dss-test-").FullName;
            ServiceId = "Test" + Guid.NewGuid().ToString("N");
            // The port and URL must be fixed before CopyService because both are written into the
            // service's config.
            int port = FreePort();
            ServerUrl = "http://127.0.0.1:" + port;
            StartServer();
            CopyService(settings);
            Client = PipeChannelFactory.CreateChannel<IFileTransfer>(new Uri("net.pipe://localhost/" + ServiceId + "/Transfer"));
        }

        public string Root { get; }
        public string ServiceId { get; }
        public string ServerUrl { get; }
        public IFileTransfer Client { get; }
        public string DataDir => Path.Combine(Root, "data");
        public string ServerUploads => Path.Combine(Root, "server", "uploads");
        public string ServiceDir => Path.Combine(Root, "svc");

        public string Log
        {
            get
            {
                string file = Path.Combine(DataDir, "logs", "DentalShareService.log");
                // There is no file until the service writes its first line, and returning an empty
                // string keeps Contains checks from throwing.
                if (!File.Exists(file))
                    return "";
                // FileShare.ReadWrite lets the log be read while the running service still has it
                // open for writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        public void StartServer()
        {
            string dll = Path.Combine(RepoRoot, "stubs", "DentalShareServer", "bin", Configuration, "net10.0", "DentalShareServer.dll");
            _server = Start(dll, "--urls " + ServerUrl + " --data " + Path.Combine(Root, "server"), null);
            var uri = new Uri(ServerUrl);
            // Tries a TCP connect every 100 ms for up to 30 s; a SocketException means nothing is
            // listening yet.
            WaitFor(() =>
            {
                try
                {
                    using (new TcpClient(uri.Host, uri.Port))
                        return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 30, "server stand-in did not start");
        }

        public void StopServer()
        {
            // Kill(true) ends the whole process tree, so the running service loses its server
            // mid-session.
            _server.Kill(true);
            _server.WaitForExit();
        }

        /// <summary>Starts the service in console mode and waits until it is available.</summary>
        public void StartService()
        {
            // Clearing under the lock keeps this start's output apart from an earlier start's.
            lock (_serviceOutput)
                _serviceOutput.Clear();
            _service = Start(Path.Combine(ServiceDir, "DentalShareService.dll"), "-c", _serviceOutput);
            // Waits up to 60 s for the ready line or an exit; checking HasExited keeps a crash
            // from costing the full minute.
            WaitFor(() => ServiceOutput.Contains("Service is available") || _service.HasExited, 60, "service did not start");
            if (_service.HasExited)
                throw new InvalidOperationException("service ended: " + ServiceOutput);
        }

        /// <summary>Presses ENTER in the service's console and returns its exit code.</summary>
        public int StopService()
        {
            // An empty line on stdin is the ENTER that console mode waits for.
            _service.StandardInput.WriteLine();
            if (!_service.WaitForExit(60000))
                throw new TimeoutException("service did not stop");
            return _service.ExitCode;
        }

        /// <summary>Runs a second service process on the same settings and returns its exit code.</summary>
        public int RunSecondService()
        {
            // Uses the same ServiceDir, hence the same config and service id; its output goes to a
            // throwaway builder and stays out of ServiceOutput.
            Process second = Start(Path.Combine(ServiceDir, "DentalShareService.dll"), "-c", new StringBuilder());
            if (!second.WaitForExit(60000))
            {
                second.Kill(true);
                throw new TimeoutException("second service did not end");
            }
            return second.ExitCode;
        }

        public string ServiceOutput
        {
            get
            {
                lock (_serviceOutput)
                    return _serviceOutput.ToString();
            }
        }

        public JobInfo WaitForStatus(string jobKey, params string[] statuses)
        {
            JobInfo info = null;
            // The condition stores each polled JobInfo in info, so a timeout message shows the
            // last status and reason, followed by the last 4000 characters of the service log.
            WaitFor(() => statuses.Contains((info = Client.GetStatus(jobKey)).Status), 120,
                () => "job " + jobKey + " stays " + info?.Status + " (" + info?.Reason + ")\n" + Log.Substring(Math.Max(0, Log.Length - 4000)));
            return info;
        }

        public string WriteFile(string name, byte[] content)
        {
            string path = Path.Combine(Root, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            WaitFor(condition, seconds, () => what);
        }

        public static void WaitFor(Func<bool> condition, int seconds, Func<string> what)
        {
            // The condition is tested before any sleep, so a condition that already holds returns
            // at once, and the message is built only on timeout; with seconds 30, about 300 polls
            // of 100 ms happen.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException(what());
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // _service is null if StartService was never called; the service is stopped before the
            // server.
            foreach (Process p in new[] { _service, _server })
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill(true);
                    p.WaitForExit();
                }
            }
            try
            {
                // An IOException, such as a file still held open, leaves the folder in place
                // rather than failing the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private void CopyService((string name, string value)[] settings)
        {
            string bin = Path.Combine(RepoRoot, "src", "bin", Configuration, "net10.0");
            Directory.CreateDirectory(ServiceDir);
            // Only top-level files are copied; the runtimes subfolder is linked instead.
            foreach (string file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(ServiceDir, Path.GetFileName(file)));
            Directory.CreateSymbolicLink(Path.Combine(ServiceDir, "runtimes"), Path.Combine(bin, "runtimes"));

            string configFile = Path.Combine(ServiceDir, "DentalShareService.dll.config");
            XDocument config = XDocument.Load(configFile);
            // Defaults come first and caller settings are appended, so a caller's entry for the
            // same name is written last and wins.
            var values = new[]
            {
                ("UploadTempDir", DataDir), ("DentalShareServers", ServerUrl), ("PortalServer", ServerUrl),
                ("ServiceID", ServiceId), ("RetryWaitSeconds", "1")
            }.Concat(settings);
            foreach ((string name, string value) in values)
            {
                // A name is looked up among appSettings add keys first, then among
                // applicationSettings setting elements; Single throws if neither has it.
                XElement app = config.Descendants("add").FirstOrDefault(e => (string)e.Attribute("key") == name);
                if (app != null)
                    app.SetAttributeValue("value", value);
                else
                    config.Descendants("setting").Single(e => (string)e.Attribute("name") == name).Element("value").Value = value;
            }
            config.Save(configFile);
        }

        private Process Start(string dll, string args, StringBuilder output)
        {
            // The dll path is quoted so a path with spaces stays one argument.
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            Process process = Process.Start(info);
            // stdout and stderr feed the same builder; a null output discards lines, and e.Data is
            // null at the end of a stream.
            DataReceivedEventHandler collect = (s, e) =>
            {
                if (output != null && e.Data != null)
                    lock (output)
                        output.AppendLine(e.Data);
            };
            // The handlers are attached before reading begins, so no early line is lost.
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and released so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "DentalShareService.csproj")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
