/*
 * Each StandIns instance gives a test a fresh devtools tree copied from stubs/ into the program
 * folder and a python3 HTTP server on its own loopback port. Static helpers write and read the
 * program's config.json, pick free ports and run child processes with the devtools and stubs
 * folders on PATH. A test creates the instance first, then passes its Port to WriteConfig, and
 * disposes it to stop the server. All paths derive from the library's processDirName, which is why
 * the tests must not run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using SplService;
using Xunit;

// The tests share the program's folder and the library's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Test helper: lays a fresh copy of the dev-tools stand-in from stubs/ beside the program and
    /// serves stubs/server with python3's http.server on a free loopback port until disposed.
    /// </summary>
    internal sealed class StandIns : IDisposable
    {
        internal static readonly string Dir = AbstractSplService.processDirName;
        /// <summary>
        /// GetFullPath collapses the four ".." steps, so Stubs is an absolute path four folders
        /// above the program folder.
        /// </summary>
        internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Dir, "..", "..", "..", "..", "stubs"));
        internal static readonly string DevTools = Path.Combine(Dir, "zsoft-wam-devs", "devtools");
        internal static readonly string Dropins = Path.Combine(DevTools, "eclipse-oxygen", "dropins");
        private static readonly string ConfigFile = Path.Combine(Dir, "config.json");
        /// <summary>
        /// Chosen when the instance is built, so each test serves on a different port.
        /// </summary>
        internal readonly int Port = FreePort();
        private readonly Process server;

        internal StandIns()
        {
            // The whole parent folder of devtools is removed, so a plugin installed or deleted by
            // an earlier test cannot carry over before the copy.
            if (Directory.Exists(Path.GetDirectoryName(DevTools)))
            {
                Directory.Delete(Path.GetDirectoryName(DevTools), true);
            }
            Run("cp", "-r \"" + Path.Combine(Stubs, "zsoft-wam-devs") + "\" \"" + Dir + "\"");
            server = Process.Start(new ProcessStartInfo("python3", "-m http.server --directory \"" + Path.Combine(Stubs, "server") + "\" --bind 127.0.0.1 " + Port) { UseShellExecute = false });
            // Polls up to 100 times at 100 ms, about 10 seconds, and then continues even if
            // nothing answers, leaving any failure to the test.
            for (int i = 0; i < 100 && !Listening(Port); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the server has ended before the next test starts
            // its own.
            server.Kill();
            server.WaitForExit();
        }

        internal static int FreePort()
        {
            // Binding port 0 makes the system pick an unused port; stopping the listener releases
            // it for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                // A completed TCP connect means the server accepts connections; a refused one
                // raises SocketException.
                using (new TcpClient("127.0.0.1", port)) { return true; }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal static void WriteConfig(string localVersionName, bool resetConfig, int port)
        {
            // The whole file is rewritten each time; a null version is written as JSON null.
            File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(new Config
            {
                SplPackageSize = 1,
                NetworkProtocol = NetworkProtocol.Http,
                TimeOut = 30000,
                HttpHost = "localhost:" + port,
                DevToolsName = "devtools",
                ResetConfig = resetConfig.ToString(),
                LocalVersionName = localVersionName
            }));
        }

        internal static Config ReadConfig()
        {
            return JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigFile));
        }

        /// <summary>
        /// Runs a program in the program's folder with the dev tools and stubs/ on PATH, as the
        /// start command does, and returns what it and the programs it started printed.
        /// </summary>
        internal static string Run(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            // Uses ":" as the separator; devtools comes before stubs, so its programs are found
            // first. MONO_IOMAP=all lets Mono resolve Windows-style paths with backslashes and
            // mismatched case.
            info.EnvironmentVariables["PATH"] = DevTools + ":" + Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full pipe buffer from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
