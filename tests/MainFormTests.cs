using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FileRenamer.Tests
{
    /// <summary>
    /// The main window inside this process (one class, so its tests run one after another), and
    /// `--demo` started as a user starts it.
    /// </summary>
    public class MainFormTests
    {
        static MainFormTests()
        {
            // AppInfo.DataDir (settings saved on close, the last rename) stays apart from the user's,
            // and the window checks no update over the net.
            string home = Run.TempDir();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("KESTREL_UPDATE_URL", "");
        }

        /// <summary>Shows the window and runs its messages until done() (or 30 s pass), then closes it.</summary>
        static void Pump(MainForm f, Func<bool> done)
        {
            // The window's awaits come back to this thread, as under Application.Run.
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                f.Show();
                for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 30 && !done(); Thread.Sleep(20)) Application.DoEvents();
            }
            finally
            {
                f.Close();
                SynchronizationContext.SetSynchronizationContext(old);
            }
        }

        /// <summary>The new-name column reads want.</summary>
        static void Shows(MainForm f, params string[] want)
        {
            string[] got = null;
            Pump(f, () => want.SequenceEqual(got = Enumerable.Range(0, f.Grid.RowCount).Select(i => f.Grid[NameGrid.ColNew, i].Value as string).ToArray()));
            Assert.Equal(want, got);
        }

        [Fact]
        public void WindowAddsItsPathsWithTheRulesNewNames()
        {
            string dir = Run.TempDir();
            var s = new Settings();
            s.Rules.Set("prefix", "새_");
            s.Rules.On[(int)RuleId.Prefix] = true;
            // An empty list takes the sort order (by name), whatever order the paths came in.
            using (var f = new MainForm(s, new[] { Run.Touch(dir, "b.txt"), Run.Touch(dir, "a.txt") }))
                Shows(f, "새_a.txt", "새_b.txt");
        }

        [Fact]
        public void DemoShowsAnEdit()
        {
            string dir = Run.TempDir();
            Run.Touch(dir, "a.txt"); Run.Touch(dir, "b.txt");
            using (var f = new MainForm(new Settings(), null))
            {
                // As Program.Main does for --demo with --edit=1|고침
                f.Demo(new[] { dir }, Dialogs.FolderChoice.Files, d => d.SetEdits(new[] { (d.Items[1], "고침") }));
                Shows(f, "a.txt", "고침.txt");
            }
        }

        [Fact]
        public void UpdateCheckShowsTheNewVersionLink()
        {
            using (var server = new HttpListener())
            {
                int port = new Random().Next(20000, 40000);
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                server.BeginGetContext(a =>
                {
                    var c = server.EndGetContext(a);
                    byte[] b = Encoding.UTF8.GetBytes("{\"pdftojpg\": \"9.0\", \"renamer\": \"1.0.10.0\"}");
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }, null);
                Environment.SetEnvironmentVariable("KESTREL_UPDATE_URL", $"http://127.0.0.1:{port}/version.json");
                try
                {
                    using (var f = new MainForm(new Settings(), null))
                    {
                        bool link = false;
                        Pump(f, () => link = Links(f).Any(l => l.Visible && l.Text == "새 버전"));
                        Assert.True(link);
                    }
                }
                finally { Environment.SetEnvironmentVariable("KESTREL_UPDATE_URL", ""); }
            }
        }

        static IEnumerable<LinkLabel> Links(Control c) => c.Controls.OfType<LinkLabel>().Concat(c.Controls.Cast<Control>().SelectMany(Links));

        [Fact]
        public void DemoLeavesAPictureOfTheWindow()
        {
            string dir = Run.TempDir(), shots = Path.Combine(dir, "shots");
            string png = Path.Combine(shots, AppInfo.Name + " " + AppInfo.VersionText + ".png");
            // Run.Start hands this process's variables on to the program.
            Environment.SetEnvironmentVariable("KESTREL_SHOT", shots);
            Process p;
            try { p = Run.Start(dir, "--demo", Run.Touch(dir, "a.txt")); }
            finally { Environment.SetEnvironmentVariable("KESTREL_SHOT", null); }
            using (p)
            {
                try
                {
                    for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 60 && !File.Exists(png) && !p.HasExited; ) Thread.Sleep(200);
                    Assert.True(File.Exists(png), p.HasExited ? p.StandardError.ReadToEnd() : "no picture");
                }
                finally { if (!p.HasExited) p.Kill(); }
            }
        }
    }
}
