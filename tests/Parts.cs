using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BoardSide.Tests
{
    /// <summary>
    /// Runs the parts' built programs from their own build folders, as a user starts them there.
    /// </summary>
    internal static class Parts
    {
        // The parts keep their data under LocalApplicationData, which Mono takes from
        // XDG_DATA_HOME; it points at a temporary folder before any test runs a part, so real
        // saved data is left alone.
        static Parts() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", TemporaryFolder()); }

        /// <summary>
        /// This test build sits at tests/bin/{configuration}/net48, and each part's at
        /// {part}/bin/{configuration}/net48.
        /// </summary>
        internal static string Folder(string part)
        {
            var own = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(own.Parent.Parent.Parent.Parent.FullName, part, "bin", own.Parent.Name, "net48");
        }

        internal static (int Code, string Output, string Error) Run(string exe, string arguments, string input = "", IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            info.StandardOutputEncoding = info.StandardErrorEncoding = new System.Text.UTF8Encoding(false);
            if (environment != null) foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                using (var writer = new StreamWriter(process.StandardInput.BaseStream, new System.Text.UTF8Encoding(false))) writer.Write(input);
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
                return (process.ExitCode, output, error.Result);
            }
        }

        internal static string TemporaryFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "boardside-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        internal static bool Answers(int port)
        {
            try { using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; } }
            catch (SocketException) { return false; }
        }
    }
}
