/*
 * Runs processes for the end-to-end tests. LoaderRun finds the repository from the build output,
 * copies chosen build files into a fresh temporary folder, and runs Loader.exe under mono with
 * both output streams captured. StandIn starts the Python server script on a free loopback port
 * and records its stdout and stderr lines separately. A test creates a StandIn and passes its Port
 * to LoaderRun.Loader, which routes Loader.exe's HTTP traffic to that server through the
 * http_proxy variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Loader.Tests
{
    /// <summary>
    /// Runs the built Loader.exe with mono as a user would, in a folder of its own, and the
    /// stand-in stubs/tumblr_server.py as its HTTP proxy.
    /// </summary>
    public static class LoaderRun
    {
        /// <summary>
        /// This is the folder of the test assembly, which the tests expect to hold the built
        /// Loader.exe and Newtonsoft.Json.dll.
        /// </summary>
        public static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;

        public static string RepoPath(params string[] parts)
        {
            string dir = BuildDir;
            // Walks up from the build folder until some ancestor contains stubs. TrimEnd drops a
            // trailing separator, since GetDirectoryName of a path ending in one returns that same
            // folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, Path.Combine(parts));
        }

        /// <summary>A new folder holding the named files of the build output.</summary>
        public static string NewFolder(params string[] files)
        {
            // A GUID without dashes gives each test its own folder, so runs never see each other's
            // Cache or Log files.
            string dir = Path.Combine(Path.GetTempPath(), "loader-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in files)
            {
                // File.Copy throws if a named file is missing from the build output.
                File.Copy(Path.Combine(BuildDir, file), Path.Combine(dir, file));
            }
            return dir;
        }

        public static Process Start(string program, string arguments, string workDir, IDictionary<string, string> env)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // These entries go on top of the inherited environment and replace any variable with
            // the same name.
            foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
            Process process = Process.Start(info);
            // Closing stdin at once means any read of input by the child gets end-of-file instead
            // of blocking.
            process.StandardInput.Close();
            return process;
        }

        /// <summary>Runs Loader.exe in dir; returns what it printed.</summary>
        public static string Loader(string dir, string arguments, int proxyPort, out int exitCode)
        {
            // MONO_IOMAP=all makes mono accept backslashes and case mismatches in paths, so
            // Windows-style paths inside Loader.exe resolve on Unix.
            var env = new Dictionary<string, string> { { "MONO_IOMAP", "all" } };
            // A port of 0 leaves http_proxy unset.
            if (proxyPort != 0) env["http_proxy"] = "http://127.0.0.1:" + proxyPort;
            using (Process process = Start("mono", "Loader.exe " + arguments, dir, env))
            {
                // Stderr is drained asynchronously while stdout is read to its end, so neither
                // pipe can fill and stall the child.
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                // Once stdout has closed, the process gets two minutes to exit. On timeout it is
                // killed, and the exception carries what it printed.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("Loader.exe did not end: " + stdout);
                }
                exitCode = process.ExitCode;
                // The result is all of stdout followed by all of stderr, not interleaved in time.
                return stdout + stderr.Result;
            }
        }
    }

    /// <summary>stubs/tumblr_server.py on a free port, serving stubs/sample.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> printed = new List<string>();
        private readonly List<string> requests = new List<string>();
        public readonly int Port;

        public StandIn()
        {
            // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped so
            // the Python script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = LoaderRun.Start("python3",
                string.Format("\"{0}\" {1} \"{2}\"", LoaderRun.RepoPath("stubs", "tumblr_server.py"), Port, LoaderRun.RepoPath("stubs", "sample")),
                LoaderRun.BuildDir, new Dictionary<string, string>());
            // Stdout lines go to printed and stderr lines to requests. The handlers run on pool
            // threads, hence the locks, which the property getters also take.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (printed) printed.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (requests) requests.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Tries a TCP connect until the server accepts. That is 101 attempts 100 ms apart,
            // about ten seconds, after which the last SocketException propagates.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException)
                {
                    if (i == 100) throw;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>The statistics reports it got.</summary>
        public string Printed { get { lock (printed) return string.Join("\n", printed); } }

        /// <summary>Its request log, a line a request.</summary>
        public List<string> Requests { get { lock (requests) return new List<string>(requests); } }

        public void Dispose()
        {
            // Kill ends the Python server, and Dispose releases the process handle.
            process.Kill();
            process.Dispose();
        }
    }
}
