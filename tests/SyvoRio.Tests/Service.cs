/*
 * Each instance puts an installation, its temp lists, its registry and a copy of the domain file
 * under one private root. It then drives the service as separate processes. Every child process
 * gets environment variables that point its temp folder, data folder, Mono registry and stub
 * domain into that root, so tests never share state. Construction runs the installer, Start and
 * Stop launch and kill the service, and Get and Control make HTTP calls against it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace SyvoRio.Tests
{
    // One installation made by the stand-in installer in folders of its own, and the service started on it
    // with mono-service, called over HTTP.
    sealed class Service : IDisposable
    {
        /// <summary>
        /// This is the test output folder, which holds Installation.exe, SyvoRio.exe and
        /// example.local.txt. Trimming and re-adding the slash keeps string concatenation correct
        /// whether or not the base directory ends in one.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        public const string Key = "gizli-anahtar";
        /// <summary>
        /// The GUID gives each instance its own root, so tests running side by side do not touch
        /// each other's files or registry.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "syvorio-" + Guid.NewGuid().ToString("N"));
        public readonly string Dir, Temp, Domain;
        readonly int port;
        readonly HttpClient client = new HttpClient();

        public Service()
        {
            Dir = Root + "/kurulum/";
            // The scripts write under Path.GetTempPath() plus ObvelorSSO. Run sets TMPDIR to
            // Root/tmp, which Mono's GetTempPath follows, so this is where the lists land.
            Temp = Root + "/tmp/ObvelorSSO/";
            // The file name without .txt is the domain name, example.local, that the
            // PrincipalContext stub matches.
            Domain = Root + "/example.local.txt";
            Directory.CreateDirectory(Root + "/tmp");
            File.Copy(Bin + "example.local.txt", Domain);
            // Binding port 0 lets the OS pick a free port. It is released straight away and passed
            // to the installer, which writes it to port.txt for the service.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Run("mono", Bin + "Installation.exe " + Dir + " " + Key + " " + port);
        }

        public void Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            // These variables are inherited by the scripts that the installer and the service
            // launch.
            info.EnvironmentVariables["TMPDIR"] = Root + "/tmp";
            info.EnvironmentVariables["XDG_DATA_HOME"] = Root + "/data";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Root + "/registry";
            info.EnvironmentVariables["STUB_DOMAIN"] = Domain;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        // Returns once the service has started and the scripts that its start launched have written their flags.
        public void Start()
        {
            // Stale flags are deleted first, so the wait succeeds only once the scripts run by
            // this start have rewritten them.
            string[] flags = ServiceTests.Lists.Values.Select(list => Temp + list[0] + "_up.txt").ToArray();
            foreach (string flag in flags)
            {
                File.Delete(flag);
            }
            Run("mono-service", "-l:" + Root + "/service.lock " + Bin + "SyvoRio.exe");
            // An empty flag is not counted, because the file can exist before its content is
            // written.
            WaitFor(() => Log().Contains("Service Started successfully")
                && flags.All(flag => File.Exists(flag) && File.ReadAllText(flag) != ""));
        }

        public void Stop()
        {
            // mono-service -l writes the service's process id into the lock file. It removes the
            // file when the service stops, which is what the wait below checks for.
            Run("kill", File.ReadAllText(Root + "/service.lock").Trim());
            WaitFor(() => !File.Exists(Root + "/service.lock"));
        }

        public string Log()
        {
            return File.Exists(Dir + "Log.txt") ? File.ReadAllText(Dir + "Log.txt") : "";
        }

        public string Get(string path, string key = Key)
        {
            // The key is a path segment. The body is a JSON string and is decoded so it can be
            // compared with the list text. A non-success status makes .Result throw.
            string body = client.GetStringAsync("http://127.0.0.1:" + port + "/api/" + key + "/" + path).Result;
            return JsonConvert.DeserializeObject<string>(body);
        }

        public string Control(string user, string pass, string domain, string key = Key)
        {
            string json = JsonConvert.SerializeObject(new { User = user, Pass = pass, Domain = domain });
            HttpResponseMessage response = client.PostAsync("http://127.0.0.1:" + port + "/api/" + key + "/control",
                new StringContent(json, Encoding.UTF8, "application/json")).Result;
            // Unlike Get, the body is returned raw, as the assertions expect, for example "True".
            return response.Content.ReadAsStringAsync().Result;
        }

        static void WaitFor(Func<bool> condition)
        {
            // This polls up to 150 times at 200 ms intervals, about 30 s. The final assert
            // evaluates the condition once more, so it passes if the condition became true during
            // the last sleep.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The lock file exists only while the service runs.
            if (File.Exists(Root + "/service.lock"))
            {
                Stop();
            }
            client.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
