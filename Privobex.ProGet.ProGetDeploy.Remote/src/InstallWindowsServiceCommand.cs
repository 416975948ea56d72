/*
 * Drives sc.exe as a child process, both to read the command line stored for a service and to
 * create an auto-start service under one of three built-in accounts. GetServicePath runs "sc qc"
 * and splits the BINARY_PATH_NAME value into an exe path and arguments, while CreateService builds
 * "sc create" arguments that store the exe in quotes. That quoting is the form GetServicePath
 * expects to parse back. Both methods read all of standard output before waiting for exit.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Privobex.ProGet.ProGetDeploy.Remote
{
    /// <summary>
    /// Reads and creates Windows services through sc.exe.
    /// </summary>
    internal static class InstallWindowsServiceCommand
    {
        /// <summary>
        /// Returns the exe path and arguments of an installed service, or null when no service of that name is installed.
        /// </summary>
        public static ServicePath GetServicePath(string name)
        {
            string output;
            using (var process = Process.Start(new ProcessStartInfo("sc.exe", "qc \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Read to the end before WaitForExit, so a child that fills the output pipe is
                // never left blocked while this side waits.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every nonzero exit code is reported as "not installed" (null), whatever its
                // cause.
                if (process.ExitCode != 0)
                {
                    return null;
                }
            }

            // First throws InvalidOperationException if no line starts with BINARY_PATH_NAME; the
            // '\r' left by splitting on '\n' is removed by the Trim on the next line.
            var line = output.Split('\n').First(l => l.Trim().StartsWith("BINARY_PATH_NAME"));
            // Takes everything after the first colon, so the colon of a drive letter later in the
            // line is kept.
            var binaryPath = line.Substring(line.IndexOf(':') + 1).Trim();

            // A quoted path ends at its closing quote, an unquoted one at the first space.
            // Example: "\"C:\x.exe\" -v" gives end 9, ExePath C:\x.exe and Arguments -v.
            int end = binaryPath.StartsWith("\"") ? binaryPath.IndexOf('"', 1) : binaryPath.IndexOf(' ');
            if (end < 0)
            {
                return new ServicePath { ExePath = binaryPath, Arguments = string.Empty };
            }

            return new ServicePath
            {
                ExePath = binaryPath.Substring(0, end).Trim('"'),
                Arguments = binaryPath.Substring(end + 1).Trim()
            };
        }

        /// <summary>
        /// The account is cast to int and used as an index, so only the values 0 to 2 work; any
        /// other value throws IndexOutOfRangeException.
        /// </summary>
        public static void CreateService(string name, string displayName, string exePath, string arguments, WindowsServiceAccount account, string password)
        {
            // In the order of WindowsServiceAccount.
            var accounts = new[] { "LocalSystem", @"NT AUTHORITY\LocalService", @"NT AUTHORITY\NetworkService" };

            // sc.exe takes each option as "name= value", with a space after the equals sign. The
            // exe path is wrapped in escaped quotes; for example, C:\svc\app.exe with --port 5000
            // is stored as "C:\svc\app.exe" --port 5000. An empty display name falls back to the
            // service name.
            var scArguments = string.Format(
                "create \"{0}\" binPath= \"\\\"{1}\\\" {2}\" DisplayName= \"{3}\" obj= \"{4}\" start= auto",
                name,
                exePath,
                arguments,
                string.IsNullOrEmpty(displayName) ? name : displayName,
                accounts[(int)account]
            );
            if (!string.IsNullOrEmpty(password))
            {
                scArguments += " password= \"" + password + "\"";
            }

            using (var process = Process.Start(new ProcessStartInfo("sc.exe", scArguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // The exception message is sc.exe's own standard output.
                    throw new InvalidOperationException(output);
                }
            }
        }

        public sealed class ServicePath
        {
            public string ExePath { get; set; }
            public string Arguments { get; set; }
        }
    }
}
