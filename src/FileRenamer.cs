/*
 * Provides path helpers and the program entry point for a tool that renames many files and folders
 * at once. Paths converts between normal and long-prefixed Windows paths and normalizes user-typed
 * paths. It also sorts names in natural order and decides which folders must not be renamed or
 * picked. Program.Main either starts the main window, previews the failure report window, runs a
 * demo, or runs a scripted test mode. Test mode drives a Doc through collect, edit, preview, apply
 * and undo steps, and returns its failure count as the exit code. Moved and ApplyResult carry the
 * outcome of an apply or undo pass back to Doc.AfterMove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// 폴더·파일 이름 일괄 바꾸기. .NET Framework 4.8.
namespace FileRenamer
{
    // ---- 경로 ----
    static class Paths
    {
        /// <summary>
        /// Windows natural-order comparison, so "file2" sorts before "file10"; CompareName maps
        /// null to an empty string before calling it.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] static extern int StrCmpLogicalW(string a, string b);

        /// <summary>
        /// Adds the long-path prefix only when the separator is a backslash, and leaves
        /// already-prefixed paths alone. For example, "\\srv\share\a" becomes "\\?\UNC\srv\share\a"
        /// and "C:\a" becomes "\\?\C:\a".
        /// </summary>
        public static string ToLong(string p) => Path.DirectorySeparatorChar != '\\' ? p : p.StartsWith(@"\\?\") ? p : p.StartsWith(@"\\") ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p;
        /// <summary>
        /// Reverses ToLong: Substring(8) drops the 8-character "\\?\UNC\" and restores the leading
        /// "\\", while Substring(4) drops "\\?\".
        /// </summary>
        public static string ToNormal(string p) => p.StartsWith(@"\\?\UNC\") ? @"\\" + p.Substring(8) : p.StartsWith(@"\\?\") ? p.Substring(4) : p;
        public static string Clean(string p)
        {
            // Strips spaces and surrounding quotes from pasted paths, and removes any long prefix
            // before GetFullPath. GetFullPath can throw on bad input, so callers wrap Clean in
            // try/catch.
            p = Path.GetFullPath(ToNormal(p.Trim().Trim('"')));
            // Drops trailing backslashes except on a bare root, so "D:\Photos\" becomes
            // "D:\Photos" while "C:\" (length 3) stays as is.
            if (p.Length > 3 && p.EndsWith(@"\")) p = p.TrimEnd('\\');
            // A bare "C:" gets its backslash so it compares equal to what Path.GetPathRoot
            // returns.
            if (p.Length == 2 && p[1] == ':') p += @"\";
            return p;
        }
        /// <summary>
        /// Builds a display label for the drive holding the folder. UNC paths return the network
        /// text without querying DriveInfo, and any exception (such as a drive that is not ready)
        /// yields "?".
        /// </summary>
        public static string DriveText(string folder)
        {
            try
            {
                if (folder.StartsWith(@"\\")) return "네트워크 폴더";
                var d = new DriveInfo(Path.GetPathRoot(folder));
                return $"{d.Name} ({d.DriveType}, {d.DriveFormat})";
            }
            catch { return "?"; }
        }
        // 윈도우 탐색기와 같은 기준 (숫자는 크기로 비교)
        public static int CompareName(string a, string b) => StrCmpLogicalW(a ?? "", b ?? "");

        // ---- 막아 둘 폴더 ----
        // 윈도우·프로그램 폴더와 그 안, 사용자 폴더와 그 바로 상위,
        // 기본 폴더(바탕 화면·문서·사진·음악·비디오·다운로드) 자체, 드라이브 맨 위는 이름을 바꾸지 못함.
        private static string Sf(Environment.SpecialFolder f)
        {
            // Returns null when the special folder is unset or cannot be cleaned. Equals(null) and
            // Under(..., null) are both false, so a missing folder simply blocks nothing.
            try { string p = Environment.GetFolderPath(f); return string.IsNullOrEmpty(p) ? null : Clean(p); } catch { return null; }
        }
        /// <summary>
        /// Case-insensitive match on the folder itself or anything below it. Appending "\" keeps
        /// "C:\Windows" from matching "C:\WindowsApps", and TrimEnd avoids a doubled "\\" when dir
        /// is a root like "C:\".
        /// </summary>
        private static bool Under(string p, string dir) => dir != null &&
            (p.Equals(dir, StringComparison.OrdinalIgnoreCase) || p.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns a user-facing reason, or null when the path may be renamed; the first matching
        /// check wins. Cleaning first lets every comparison use the same normalized form that Sf
        /// produces.
        /// </summary>
        public static string Blocked(string path)   // null 이면 이름 바꾸기·파일 옮겨 두기 가능
        {
            string p;
            // An invalid path is refused outright, not treated as allowed.
            try { p = Clean(path); } catch { return "경로가 올바르지 않습니다."; }
            // 윈도우(Windows)·Program Files·Program Data·AppData — 그 안은 건드리지 않음
            foreach (var sf in new[] { Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
                if (Under(p, Sf(sf))) return "윈도우·프로그램 폴더 안은 이름을 바꿀 수 없습니다.";
            // Profile checks are skipped entirely when the profile folder cannot be read; the
            // drive-root check below still runs.
            string user = Sf(Environment.SpecialFolder.UserProfile);
            if (user != null)
            {
                // C:\Users\<이름>\AppData — 앱·게임의 세상은 손대지 않음 (아래 기본 폴더와 무관하게)
                if (Under(p, Path.Combine(user, "AppData"))) return "윈도우·프로그램 폴더 안은 이름을 바꿀 수 없습니다.";
                // 사용자 폴더 그 자체와 그 바로 상위 폴더는 이름을 못 바꿈
                if (p.Equals(user, StringComparison.OrdinalIgnoreCase)) return "사용자 폴더 맨 위는 이름을 바꿀 수 없습니다.";
                // Blocks only the profile's parent itself (for example "C:\Users"), not its other
                // children.
                string parent = Path.GetDirectoryName(user);
                if (parent != null && p.Equals(parent, StringComparison.OrdinalIgnoreCase))
                    return "윈도우·프로그램 폴더 안은 이름을 바꿀 수 없습니다.";
                // 바탕 화면·문서·사진·음악·비디오·다운로드 자체 — 앱과 게임이 읽고 고치는 자리
                foreach (var sf in new[] { Environment.SpecialFolder.Personal, Environment.SpecialFolder.Desktop,
                    Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos })
                    if (p.Equals(Sf(sf), StringComparison.OrdinalIgnoreCase)) return "윈도우 기본 폴더는 이름을 바꿀 수 없습니다.";
                // Downloads is joined by name under the profile because Environment.SpecialFolder
                // has no Downloads member.
                if (p.Equals(Path.Combine(user, "Downloads"), StringComparison.OrdinalIgnoreCase)) return "윈도우 기본 폴더는 이름을 바꿀 수 없습니다.";
            }
            // GetPathRoot returns "C:\" for "C:\" and "\\srv\share" for a share root, so both
            // drive roots and share roots are refused.
            if (Path.GetPathRoot(p).Equals(p, StringComparison.OrdinalIgnoreCase)) return "드라이브 맨 위는 이름을 바꿀 수 없습니다.";
            return null;
        }
        // 창에서 고른 폴더는 존재·정책을 함께 확인. 윈도우가 설치된 드라이브 맨 위는 막힘.
        public static string BlockedFolder(string folder)
        {
            // Stricter than Blocked for a folder the user picks. It first requires the folder to
            // exist, and appends the path after a newline for display.
            string p;
            try { p = Clean(folder); } catch { return "폴더 경로가 올바르지 않습니다."; }
            // The long form lets existence checks succeed on paths beyond the normal length limit.
            if (!Directory.Exists(ToLong(p))) return "폴더가 없습니다.\n" + p;
            string why = Blocked(p);
            // Only reasons whose text starts with "윈도우·프로그램" are passed on: system folders,
            // AppData and the profile's parent. Default folders ("윈도우 기본…") and other drive roots
            // may still be picked as containers.
            if (why != null && why.StartsWith("윈도우·프로그램")) return why + "\n" + p;
            string user = Sf(Environment.SpecialFolder.UserProfile);
            if (user != null && p.Equals(user, StringComparison.OrdinalIgnoreCase))
                return "사용자 폴더 맨 위는 고를 수 없습니다. 그 안의 폴더(문서, 바탕 화면 등)를 고르세요.\n" + p;
            // Only the root of the Windows drive is refused, falling back to "C:\" when the
            // Windows folder is unknown. A root such as "D:\" passes.
            string root = Path.GetPathRoot(Sf(Environment.SpecialFolder.Windows) ?? @"C:\");
            if (p.Equals(root, StringComparison.OrdinalIgnoreCase))
                return "윈도우가 설치된 " + root + " 맨 위는 고를 수 없습니다. 그 안의 폴더를 고르세요.";
            return null;
        }
        // 이어서 작업처럼 슬쩍 확인할 때 — 멈추지 않음.
        // 네트워크(\\서버) 경로와 네트워크 드라이브는 서버 응답을 기다리며 멈출 수 있어 바로 찾을 수 없다고 봄.
        public static bool QuickExists(string p)
        {
            // Empty or whitespace input counts as not found.
            if (string.IsNullOrWhiteSpace(p)) return false;
            try
            {
                // Returns false for UNC paths without contacting the server, so the call cannot
                // hang.
                if (p.StartsWith(@"\\")) return false;
                string root = Path.GetPathRoot(p);
                // A drive letter mapped to a network share is treated the same way as a UNC path.
                if (!string.IsNullOrEmpty(root) &&
                    new DriveInfo(root).DriveType == DriveType.Network) return false;
                // Any exception from DriveInfo or the check is reported as not found.
                return Directory.Exists(p);
            }
            catch { return false; }
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and the clipboard need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Test mode is chosen before Settings.Load and builds its own default Settings. Its
            // return value, the failure count, becomes the process exit code.
            if (args.Length >= 1 && args[0] == "--test") return TestMode(args.Skip(1).ToArray());

            var settings = Settings.Load();
            // Shows only the report window, filled with one sample failure line, then exits.
            if (args.Length >= 1 && args[0] == "--report-ui")   // 실패 알림창만 미리 보기
            {
                Application.Run(new ReportForm(settings, new[] { "바꾸기: 사진_01.jpg: 다른 프로그램이 쓰는 중" }, null));
                return 0;
            }
            StartMenu.FixIfMoved();   // 시작 메뉴 항목이 있으면, 옮겨진 위치로 다시 맞춤
            // Every argument not starting with "--" is treated as a path to add, in both demo and
            // normal start.
            var paths = args.Where(a => !a.StartsWith("--")).ToArray();
            // "--demo" may appear anywhere in the arguments. After the paths are added, each
            // "--edit=index|text" argument sets that item's new name; a missing "|" sets an empty
            // string.
            if (args.Contains("--demo"))   // 스크린샷 캡처용: 미리 추가한 뒤 띄움
            {
                var form = new MainForm(settings, null);
                form.Demo(paths, Dialogs.FolderChoice.Files, doc =>
                {
                    foreach (var e in args.Where(a => a.StartsWith("--edit=")))
                    {
                        // Substring(7) removes the 7-character "--edit=" prefix, so
                        // "--edit=2|trip" gives parts ["2", "trip"].
                        var parts = e.Substring(7).Split('|');
                        if (int.TryParse(parts[0], out int i) && i < doc.Items.Count)
                            doc.SetEdits(new[] { (doc.Items[i], parts.Length > 1 ? parts[1] : "") });
                    }
                });
                Application.Run(form);
                return 0;
            }
            Application.Run(new MainForm(settings, paths));
            return 0;
        }

        // 케이스 파일로 엔진 검증. 뒤이은 인자는 쌍(key=value) 명령.
        static int TestMode(string[] args)
        {
            // Fresh settings keep the user's saved rules from affecting test results.
            var settings = new Settings();
            var doc = new Doc(settings.Rules);
            string logPath = null;
            string reportUrl = null, reportBody = "", reportMail = "";
            bool sub = false;
            // Streams opened by "lock" stay open until "unlock" or the end of the run.
            var locks = new List<FileStream>();
            var sb = new StringBuilder();
            sb.AppendLine("JalvaRel " + AppInfo.VersionText + " test");
            // Counts unknown keys, exceptions, save/load mismatches and report failures.
            int bad = 0;
            foreach (string a in args)
            {
                // Splits at the first '=', so "numstart=5" gives key "numstart" and value "5". An
                // argument with no '=', or one starting with '=', becomes a whole-argument key
                // with an empty value.
                int eq = a.IndexOf('=');
                string k = (eq > 0 ? a.Substring(0, eq) : a).ToLowerInvariant();
                string v = eq > 0 ? a.Substring(eq + 1) : "";
                // Each command has its own try block, so a failure logs an ERROR line, adds to
                // bad, and the run continues.
                try
                {
                    switch (k)
                    {
                        case "log": logPath = v; break;
                        // Applies to every later add, addself and cancelat, until it is changed.
                        case "sub": sub = v == "1"; break;
                        case "add":
                        case "addself":
                        {
                            // "add" collects the folder's contents; "addself" collects the folder
                            // itself as an item.
                            var r = doc.Collect(new[] { v }, k == "add" ? Dialogs.FolderChoice.Files : Dialogs.FolderChoice.Itself, sub);
                            doc.Append(r.Found);
                            sb.AppendLine($"ADD {k} found={r.Found.Count} skipped={r.Skipped.Count} total={doc.Items.Count}");
                            foreach (var s in r.Skipped) sb.AppendLine("ADDSKIP\t" + s.Replace("\n", " | "));
                            break;
                        }
                        case "cancelat":
                        {
                            // Value "at|root", for example "3|D:\pics", cancels once progress
                            // reports 3. Collect's result is discarded, so the total shows the
                            // document unchanged by the canceled scan.
                            int at = int.Parse(v.Split('|')[0]);
                            string root = v.Split('|')[1];
                            var cts = new CancellationTokenSource();
                            int seen = 0;
                            var prog = new SyncProgress(n => { seen = n; if (n >= at) cts.Cancel(); });
                            bool canceled = false;
                            try { doc.Collect(new[] { root }, Dialogs.FolderChoice.Files, sub, cts.Token, prog); }
                            catch (OperationCanceledException) { canceled = true; }
                            sb.AppendLine($"CANCEL canceled={(canceled ? 1 : 0)} seen={seen} total={doc.Items.Count}");
                            break;
                        }
                        case "clear": doc.Clear(); break;
                        case "sort":
                            // Sort mode 2 needs taken dates, so they are loaded first; Wait blocks
                            // until they arrive.
                            if (v == "2" && doc.NeedTaken) doc.LoadTakenAsync().Wait();
                            doc.Sort(int.Parse(v));
                            break;
                        case "ruleon": settings.Rules.On[int.Parse(v)] = true; break;
                        // Unlike ruleon, turning a rule off also tells the document to drop that
                        // rule's effect.
                        case "ruleoff": settings.Rules.On[int.Parse(v)] = false; doc.RuleOff((RuleId)int.Parse(v)); break;
                        case "taken": doc.LoadTakenAsync().Wait(); break;
                        case "edit":
                        {
                            // Recomputes first so the edit applies to current names.
                            Prep(doc);
                            var p = v.Split('|');
                            doc.SetEdits(new[] { (doc.Items[int.Parse(p[0])], p.Length > 1 ? p[1] : "") });
                            break;
                        }
                        case "revert":
                            Prep(doc);
                            doc.Revert(new[] { doc.Items[int.Parse(v)] });
                            break;
                        case "undoedit":
                            sb.AppendLine("UNDOEDIT " + (doc.UndoEdit() ? "ok" : "none"));
                            break;
                        case "lines":   // v는 읽을 텍스트 파일
                        {
                            var lines = Doc.TextLines(Doc.ReadText(v));
                            sb.AppendLine($"LINES n={lines.Count}");
                            foreach (var ln in lines) sb.AppendLine("LINE\t" + ln);
                            break;
                        }
                        case "import":
                        {
                            Prep(doc);
                            var lines = Doc.TextLines(Doc.ReadText(v));
                            sb.AppendLine($"IMPORT used={doc.ImportLines(lines)} lines={lines.Count}");
                            break;
                        }
                        case "export":
                            Prep(doc);
                            Doc.WriteText(v, doc.ExportText());
                            sb.AppendLine($"EXPORT n={doc.Items.Count}");
                            break;
                        case "check":
                        {
                            var p = v.Split('|');
                            doc.SetChecked(new[] { doc.Items[int.Parse(p[0])] }, p[1] == "1");
                            break;
                        }
                        case "move":
                        {
                            var p = v.Split('|');
                            doc.Move(new[] { int.Parse(p[0]) }, int.Parse(p[1]));
                            break;
                        }
                        case "preview":
                            Prep(doc);
                            sb.AppendLine($"PREVIEW n={doc.Items.Count} active={doc.Items.Count(x => x.Active)} edited={doc.EditedCount}");
                            for (int i = 0; i < doc.Items.Count; i++)
                            {
                                var it = doc.Items[i];
                                sb.AppendLine($"ROW\t{i}\t{it.Name}\t{it.NewName}\t{it.State}\t{it.Note}\t{(it.IsDir ? "D" : "F")}");
                            }
                            break;
                        case "apply":
                        {
                            Prep(doc);
                            // Only active items are applied; AfterMove gets true for apply and
                            // false for undo.
                            var res = Renamer.Apply(doc.Items.Where(x => x.Active).ToList());
                            sb.AppendLine($"APPLY done={res.Done.Count} skipped={res.Skipped.Count}");
                            foreach (var m in res.Done) sb.AppendLine($"DONE\t{Path.GetFileName(m.From)}\t{Path.GetFileName(m.To)}");
                            foreach (var s in res.Skipped) sb.AppendLine($"SKIP\t{s.Item1}\t{s.Item2}");
                            doc.AfterMove(res, true);
                            break;
                        }
                        case "undo":
                        {
                            var res = Renamer.Undo();
                            sb.AppendLine($"UNDO done={res.Done.Count} skipped={res.Skipped.Count}");
                            foreach (var m in res.Done) sb.AppendLine($"UNDONE\t{Path.GetFileName(m.From)}\t{Path.GetFileName(m.To)}");
                            foreach (var s in res.Skipped) sb.AppendLine($"SKIP\t{s.Item1}\t{s.Item2}");
                            doc.AfterMove(res, false);
                            break;
                        }
                        case "last":
                        {
                            var l = Renamer.Last();
                            sb.AppendLine("LAST " + (l == null ? "(none)" : $"files={l.Files} folders={l.Folders} items={l.Items.Count} text={l.Text}"));
                            break;
                        }
                        case "lock":   // 이 파일을 다른 프로그램이 쓰는 상황
                            // FileShare.Read without Delete sharing makes renaming this file fail
                            // while the stream is open.
                            locks.Add(new FileStream(Paths.ToLong(v), FileMode.Open, FileAccess.Read, FileShare.Read));
                            sb.AppendLine("lock " + Path.GetFileName(v));
                            break;
                        case "unlock":
                            foreach (var fs in locks) fs.Dispose();
                            locks.Clear();
                            break;
                        case "exif":
                        {
                            var d = Exif.Taken(v);
                            sb.AppendLine("EXIF " + Path.GetFileName(v) + " => " + (d == null ? "(none)" : d.Value.ToString("yyyy-MM-dd HH:mm:ss")));
                            break;
                        }
                        case "blocked":
                            sb.AppendLine("BLOCKED " + v + " => " + (Paths.Blocked(v)?.Replace("\n", " | ") ?? "(ok)"));
                            break;
                        case "blockedfolder":
                            sb.AppendLine("BLOCKEDFOLDER " + v + " => " + (Paths.BlockedFolder(v)?.Replace("\n", " | ") ?? "(ok)"));
                            break;
                        case "start":
                            if (v == "register") StartMenu.Register(); else if (v == "unregister") StartMenu.Unregister(); else if (v == "fix") StartMenu.FixIfMoved();
                            sb.AppendLine("start=" + (StartMenu.RegisteredExe() ?? "(none)") + "\tlink=" + StartMenu.LinkPath);
                            break;
                        case "defaults":   // 기본값 한 번에
                        {
                            var def = new RuleSet();
                            sb.AppendLine($"defaults on={string.Concat(def.On.Select(b => b ? '1' : '0'))} extlower={(def.ExtLower ? 1 : 0)} numpos={def.NumPos} numsep={def.NumSep} timefmt={def.TimeFmt} datefmt={def.DateFmt} sort={new Settings().Sort}");
                            break;
                        }
                        case "saveload":   // 설정 저장 후 다시 읽어 같은지
                        {
                            settings.Save();
                            var s2 = Settings.Load();
                            // Compares the summary text plus selected rule fields, including each
                            // replacement pair entry by entry.
                            bool same = s2.Summary() == settings.Summary()
                                && s2.Rules.Pairs.Count == settings.Rules.Pairs.Count
                                && s2.Rules.Pairs.Zip(settings.Rules.Pairs, (x, y) => x[0] == y[0] && x[1] == y[1]).All(z => z)
                                && s2.Rules.Prefix == settings.Rules.Prefix && s2.Rules.NumStart == settings.Rules.NumStart
                                && s2.Rules.DateSep == settings.Rules.DateSep && s2.Rules.TimeFmt == settings.Rules.TimeFmt
                                && s2.Rules.PadDigits == settings.Rules.PadDigits;
                            sb.AppendLine("SAVELOAD " + (same ? "same" : "DIFF") + " " + s2.Summary());
                            if (!same) bad++;
                            break;
                        }
                        case "report": reportUrl = v; break;   // 실패 보내기 테스트
                        case "body": reportBody = v; break;
                        case "mail": reportMail = v; break;
                        default:
                            // Any other key is tried as a rule setting; Set returning false marks
                            // the argument unknown.
                            if (!settings.Rules.Set(k, v)) { sb.AppendLine("unknown " + a); bad++; }
                            break;
                    }
                }
                catch (Exception ex) { sb.AppendLine("ERROR " + a + ": " + ex.GetType().Name + " " + ex.Message); bad++; }
            }
            // Releases any locks still held before the report and log steps.
            foreach (var fs in locks) fs.Dispose();
            // Sends once after all commands, with one sample failure line and the first item's
            // folder. A null response means success.
            if (reportUrl != null)   // 샘플 실패만 보냄
            {
                var info = Report.Info(settings, new[] { "시험: 실패 줄" }, doc.Items.FirstOrDefault()?.Folder);
                string response = Task.Run(() => Report.SendAsync(reportUrl, reportBody, reportMail,
                    info, new List<string>(), CancellationToken.None)).GetAwaiter().GetResult();
                sb.AppendLine(response == null ? "REPORT OK" : "REPORT FAIL\t" + response);
                if (response != null) bad++;
            }
            // Writes UTF-8 without a byte order mark.
            if (logPath != null) File.WriteAllText(logPath, sb.ToString(), new UTF8Encoding(false));
            return bad;
        }
        /// <summary>
        /// Loads taken dates only when the Date rule is on with DateKind 0 and the document still
        /// needs them, then recomputes new names. Commands that read or change names call this
        /// first.
        /// </summary>
        static void Prep(Doc d) { if (d.Rules.Is(RuleId.Date) && d.Rules.DateKind == 0 && d.NeedTaken) d.LoadTakenAsync().Wait(); d.Recompute(); }
        /// <summary>
        /// Calls the callback directly on the reporting thread, so "seen" is updated and
        /// cancellation fires inside Collect at that exact count.
        /// </summary>
        sealed class SyncProgress : IProgress<int>   // 스레드풀 없이 같은 스레드로 호출
        {
            private readonly Action<int> a;
            public SyncProgress(Action<int> a) { this.a = a; }
            public void Report(int v) => a(v);
        }
    }

    /// <summary>
    /// Records one performed rename or move: the item, its full source and target paths, whether it
    /// was a folder, and a batch number.
    /// </summary>
    class Moved
    {
        public Entry Entry;
        public string From, To;
        public bool IsDir;
        public int Batch;
    }

    /// <summary>
    /// Outcome of one apply or undo pass. Skipped holds pairs printed as SKIP lines, and Files and
    /// Folders are counted from Done each time they are read.
    /// </summary>
    class ApplyResult
    {
        public List<Moved> Done = new List<Moved>();
        public List<(string, string)> Skipped = new List<(string, string)>();
        public bool Canceled;
        public int Files => Done.Count(x => !x.IsDir);
        public int Folders => Done.Count(x => x.IsDir);
    }
}
