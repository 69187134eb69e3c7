using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// One test at a time: in-process tests set XDG_DATA_HOME and open windows.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileRenamer.Tests
{
    /// <summary>Starts the built exe the way a user does, with its own data folder inside the test's folder.</summary>
    static class Run
    {
        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileRenamer.exe");
        public static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "renamer-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Touch(string dir, string name, string text = "x")
        {
            string p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        public static Process Start(string dir, params string[] args) => StartExe(Exe, dir, args);

        /// <summary>As Start, with another copy of the exe.</summary>
        public static Process StartExe(string exe, string dir, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, ".data");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, ".config");
            psi.EnvironmentVariables["KESTREL_UPDATE_URL"] = "";
            return Process.Start(psi);
        }

        /// <summary>`FileRenamer.exe --test log=… commands…`: the exit code and the log.</summary>
        public static (int Code, string Log) Test(string dir, params string[] commands)
        {
            string log = Path.Combine(dir, "log.txt");
            using (var p = Start(dir, new[] { "--test", "log=" + log }.Concat(commands).ToArray()))
            {
                p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(); }
                return (p.ExitCode, File.Exists(log) ? File.ReadAllText(log, Encoding.UTF8) : "");
            }
        }
    }
}
