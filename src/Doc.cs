using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FileRenamer
{
    // ---- 규칙 ----
    // On의 순서이자 규칙을 적용하는 순서
    enum RuleId { Replace, Prefix, Number, Date }

    // Same이 기본값: 이름이 그대로인 줄
    enum RowState { Same, Changed, Edited, Conflict, Invalid, Off }

    class RuleSet
    {
        public bool[] On = new bool[4];
        public List<string[]> Pairs = new List<string[]>();   // 찾을 글자, 바꿀 글자
        public string Prefix = "";
        public int NumStart = 1, NumPos = 0, PadDigits = 2;   // NumPos 0: 앞, 1: 뒤
        public string NumSep = "_";
        public int DateKind = 0;                              // 0: 찍은 때(EXIF), 1: 수정한 때
        public string DateFmt = "yyyy-MM-dd", TimeFmt = "", DateSep = "_";
        public bool ExtLower;

        public bool Is(RuleId id) => On[(int)id];

        /// <summary>
        /// One key names an option in the settings file, in --test and here alike. A pair is
        /// "find|replace", split at the first '|' (a name can't hold '|', so find never does).
        /// </summary>
        public bool Set(string key, string v)
        {
            switch (key)
            {
                case "on": for (int i = 0; i < On.Length; i++) On[i] = i < v.Length && v[i] == '1'; break;
                case "pair":
                    int bar = v.IndexOf('|');
                    Pairs.Add(bar < 0 ? new[] { v, "" } : new[] { v.Substring(0, bar), v.Substring(bar + 1) });
                    break;
                case "pairs": Pairs.Clear(); break;
                case "prefix": Prefix = v; break;
                case "numstart": NumStart = int.Parse(v); break;
                case "numpos": NumPos = int.Parse(v); break;
                case "numsep": NumSep = v; break;
                case "pad": PadDigits = int.Parse(v); break;
                case "datekind": DateKind = int.Parse(v); break;
                case "datefmt": DateFmt = v; break;
                case "timefmt": TimeFmt = v; break;
                case "datesep": DateSep = v; break;
                case "extlower": ExtLower = v == "1"; break;
                default: return false;
            }
            return true;
        }

        public IEnumerable<string> Lines()
        {
            yield return "on=" + string.Concat(On.Select(b => b ? '1' : '0'));
            foreach (var p in Pairs) yield return "pair=" + p[0] + "|" + p[1];
            yield return "prefix=" + Prefix;
            yield return "numstart=" + NumStart;
            yield return "numpos=" + NumPos;
            yield return "numsep=" + NumSep;
            yield return "pad=" + PadDigits;
            yield return "datekind=" + DateKind;
            yield return "datefmt=" + DateFmt;
            yield return "timefmt=" + TimeFmt;
            yield return "datesep=" + DateSep;
            yield return "extlower=" + (ExtLower ? 1 : 0);
        }
    }

    // ---- 목록의 한 줄 ----
    class Entry
    {
        public string Path, Folder, Name, Stem, Ext;   // 폴더는 Ext가 "", Stem이 Name
        public bool IsDir, Checked = true;
        public string Edit;                            // 직접 고친 이름(확장자 뺀 것), 없으면 null
        public string RuleStem;                        // 규칙대로라면 될 이름(확장자 뺀 것)
        public string NewStem, NewName;
        public RowState State;
        public string Note;
        public DateTime Modified;
        public DateTime? Taken;                        // 읽기 전에는 null
        public bool Active => Checked && (State == RowState.Changed || State == RowState.Edited);

        public Entry(string path, bool isDir) { IsDir = isDir; SetPath(path); }

        public void SetPath(string path)
        {
            Path = path;
            Folder = System.IO.Path.GetDirectoryName(path);
            Name = System.IO.Path.GetFileName(path);
            Ext = IsDir ? "" : System.IO.Path.GetExtension(Name);
            Stem = Name.Substring(0, Name.Length - Ext.Length);
            Modified = IsDir ? Directory.GetLastWriteTime(Paths.ToLong(path)) : File.GetLastWriteTime(Paths.ToLong(path));
        }
    }

    // ---- 이름 목록 ----
    class Doc
    {
        public Doc(RuleSet rules) { Rules = rules; }

        public RuleSet Rules { get; }
        public List<Entry> Items { get; } = new List<Entry>();

        /// <summary>목록·이름·상태가 바뀐 뒤마다 (부른 스레드에서)</summary>
        public event Action Changed;

        /// <summary>고침 되돌리기: 한 번에 고친 줄들과 그 전 값</summary>
        private readonly Stack<List<(Entry, string)>> undo = new Stack<List<(Entry, string)>>();

        private static readonly Comparer<string> Natural = Comparer<string>.Create(Paths.CompareName);
        private static readonly char[] Bad = "\\/:*?\"<>|".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        public class CollectResult
        {
            public List<Entry> Found = new List<Entry>();
            public List<string> Skipped = new List<string>();   // "까닭\n경로"
        }

        /// <summary>
        /// Finds what the paths add, without touching Items, so it can run off the UI thread.
        /// </summary>
        public CollectResult Collect(IList<string> paths, Dialogs.FolderChoice choice, bool sub,
            CancellationToken token = default, IProgress<int> progress = null)
        {
            var r = new CollectResult();
            var seen = new HashSet<string>(Items.Select(x => x.Path), StringComparer.OrdinalIgnoreCase);
            void Add(string p, bool dir)
            {
                token.ThrowIfCancellationRequested();
                string why = Paths.Blocked(p);
                if (why != null) r.Skipped.Add(why + "\n" + p);
                else if (!seen.Add(p)) r.Skipped.Add("이미 목록에 있습니다.\n" + p);
                else { r.Found.Add(new Entry(p, dir)); progress?.Report(r.Found.Count); }
            }
            void Files(string dir)
            {
                string[] files, dirs;
                try { files = Directory.GetFiles(Paths.ToLong(dir)); dirs = sub ? Directory.GetDirectories(Paths.ToLong(dir)) : new string[0]; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { r.Skipped.Add("폴더를 읽을 수 없습니다.\n" + dir); return; }
                foreach (var f in files.OrderBy(x => x, Natural)) Add(Paths.ToNormal(f), false);
                foreach (var d in dirs.OrderBy(x => x, Natural)) Files(Paths.ToNormal(d));
            }
            foreach (string raw in paths)
            {
                string p;
                try { p = Paths.Clean(raw); } catch { r.Skipped.Add("경로가 올바르지 않습니다.\n" + raw); continue; }
                if (File.Exists(Paths.ToLong(p))) Add(p, false);
                else if (!Directory.Exists(Paths.ToLong(p))) r.Skipped.Add("찾을 수 없습니다.\n" + p);
                else if (choice == Dialogs.FolderChoice.Itself) Add(p, true);
                else Files(p);
            }
            return r;
        }

        public void Append(IEnumerable<Entry> found) { Items.AddRange(found); Recompute(); }

        public void Clear() { Items.Clear(); undo.Clear(); Recompute(); }

        /// <summary>
        /// Rules that are on apply in RuleId order to the stem; a hand edit replaces the result.
        /// Then every row gets its state and note.
        /// </summary>
        public void Recompute()
        {
            int n = 0;
            foreach (var e in Items)
            {
                string s = e.Stem;
                if (Rules.Is(RuleId.Replace))
                    foreach (var p in Rules.Pairs) if (p[0].Length > 0) s = s.Replace(p[0], p[1]);
                if (Rules.Is(RuleId.Prefix)) s = Rules.Prefix + s;
                // 체크한 줄만 번호를 받는다
                if (Rules.Is(RuleId.Number) && e.Checked)
                {
                    string num = (Rules.NumStart + n++).ToString().PadLeft(Rules.PadDigits, '0');
                    s = Rules.NumPos == 0 ? num + Rules.NumSep + s : s + Rules.NumSep + num;
                }
                if (Rules.Is(RuleId.Date))
                {
                    DateTime t = Rules.DateKind == 0 ? e.Taken ?? e.Modified : e.Modified;
                    s = t.ToString(Rules.DateFmt + Rules.TimeFmt, CultureInfo.InvariantCulture) + Rules.DateSep + s;
                }
                e.RuleStem = s;
                e.NewStem = e.Edit ?? s;
                e.NewName = e.NewStem + (Rules.ExtLower ? e.Ext.ToLowerInvariant() : e.Ext);
            }
            // 바꾸려는 줄이 가려는 이름의 수 (폴더마다, 대소문자 구별 없이)
            var targets = Items.Where(e => e.Checked).GroupBy(e => Path.Combine(e.Folder, e.NewName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // 이름을 비켜 줄 줄의 지금 경로
            var leaving = new HashSet<string>(Items.Where(e => e.Checked && e.NewName != e.Name).Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var e in Items)
            {
                string to = Path.Combine(e.Folder, e.NewName), why;
                if (!e.Checked) { e.State = RowState.Off; e.Note = "빠짐 (체크 안 함)"; }
                else if (e.NewName == e.Name) { e.State = RowState.Same; e.Note = "그대로"; }
                else if ((why = Invalid(e)) != null) { e.State = RowState.Invalid; e.Note = why; }
                else if (targets[to] > 1 || !e.NewName.Equals(e.Name, StringComparison.OrdinalIgnoreCase) && !leaving.Contains(to)
                    && Renamer.Exists(to))
                { e.State = RowState.Conflict; e.Note = "같은 이름이 겹칩니다"; }
                else if (e.Edit != null) { e.State = RowState.Edited; e.Note = "직접 고침"; }
                else { e.State = RowState.Changed; e.Note = "바뀜"; }
            }
            Changed?.Invoke();
        }

        /// <summary>윈도우가 받지 않는 이름이면 그 까닭</summary>
        private static string Invalid(Entry e)
        {
            string name = e.NewName;
            if (e.NewStem.Trim().Length == 0) return "이름이 비었습니다";
            if (name.IndexOfAny(Bad) >= 0) return "쓸 수 없는 글자가 있습니다 (\\ / : * ? \" < > |)";
            if (Regex.IsMatch(name.Split('.')[0].TrimEnd(), "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase))
                return "윈도우가 따로 쓰는 이름입니다";
            if (name.EndsWith(".") || name.EndsWith(" ")) return "끝에 점이나 빈칸은 쓸 수 없습니다";
            if (name.Length > 255) return "이름이 너무 깁니다";
            return null;
        }

        public bool NeedTaken => Items.Any(e => !e.IsDir && e.Taken == null);

        /// <summary>찍은 때를 스레드풀에서 읽는다. 없는 파일은 수정한 때. 다시 계산은 부른 쪽이 한다.</summary>
        public Task LoadTakenAsync()
        {
            var todo = Items.Where(e => !e.IsDir && e.Taken == null).ToList();
            return Task.Run(() => { foreach (var e in todo) e.Taken = Exif.Taken(e.Path) ?? e.Modified; });
        }

        /// <summary>0: 이름(숫자는 크기로), 1: 수정한 때, 2: 찍은 때</summary>
        public void Sort(int mode)
        {
            var list = (mode == 0 ? Items.OrderBy(e => e.Name, Natural)
                : mode == 1 ? Items.OrderBy(e => e.Modified) : Items.OrderBy(e => e.Taken ?? e.Modified)).ToList();
            Items.Clear();
            Items.AddRange(list);
            Recompute();
        }

        /// <summary>The rows move as one block whose first row lands at index to.</summary>
        public List<int> Move(IEnumerable<int> rows, int to)
        {
            var idx = rows.Where(i => i >= 0 && i < Items.Count).Distinct().OrderBy(i => i).ToList();
            var block = idx.Select(i => Items[i]).ToList();
            for (int k = idx.Count - 1; k >= 0; k--) Items.RemoveAt(idx[k]);
            to = Math.Max(0, Math.Min(to, Items.Count));
            Items.InsertRange(to, block);
            Recompute();
            return Enumerable.Range(to, block.Count).ToList();
        }

        public void SetChecked(IEnumerable<Entry> entries, bool on)
        {
            foreach (var e in entries) if (e != null) e.Checked = on;
            Recompute();
        }

        /// <summary>
        /// Hand edits of the stem, one undo step. An empty text or the rule's own result drops the edit.
        /// </summary>
        public void SetEdits(IEnumerable<(Entry, string)> edits)
        {
            var step = new List<(Entry, string)>();
            foreach (var (e, s) in edits)
            {
                string edit = string.IsNullOrEmpty(s) || s == e.RuleStem ? null : s;
                if (e == null || edit == e.Edit) continue;
                step.Add((e, e.Edit));
                e.Edit = edit;
            }
            if (step.Count > 0) undo.Push(step);
            Recompute();
        }

        public void Revert(IEnumerable<Entry> entries) => SetEdits(entries.Where(e => e?.Edit != null).Select(e => (e, (string)null)).ToList());

        public bool UndoEdit()
        {
            if (undo.Count == 0) return false;
            foreach (var (e, old) in undo.Pop()) e.Edit = old;
            Recompute();
            return true;
        }

        public int EditedCount => Items.Count(e => e.State == RowState.Edited);

        /// <summary>
        /// 규칙을 끄면 그 규칙으로 읽어 둔 것을 버린다 (날짜: 찍은 때는 다시 켤 때 새로 읽음).
        /// 새 이름은 부른 쪽이 다시 계산한다 (규칙을 끈 뒤 Recompute).
        /// </summary>
        public void RuleOff(RuleId id)
        {
            if (id == RuleId.Date) foreach (var e in Items) e.Taken = null;
        }

        // ---- 글자 파일 ----
        /// <summary>줄바꿈은 \r\n, \n, \r. 맨 끝 줄바꿈 하나는 빈 줄을 더하지 않는다 (엑셀 복사).</summary>
        public static List<string> TextLines(string text)
        {
            var a = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            if (a[a.Count - 1] == "") a.RemoveAt(a.Count - 1);
            return a;
        }

        /// <summary>UTF-8(BOM 있든 없든), BOM 있는 UTF-16, 아니면 한글 윈도우의 949</summary>
        public static string ReadText(string path)
        {
            byte[] b = File.ReadAllBytes(Paths.ToLong(path));
            try { using (var r = new StreamReader(new MemoryStream(b), new UTF8Encoding(false, true), true)) return r.ReadToEnd(); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(949).GetString(b); }
        }

        public static void WriteText(string path, string text) => File.WriteAllText(Paths.ToLong(path), text, new UTF8Encoding(true));

        public string ExportText() => string.Concat(Items.Select(e => (e.NewName ?? e.Name) + "\r\n"));

        /// <summary>
        /// Line i becomes row i's new name as one undo step. A line ending in the row's own
        /// extension has it dropped; an empty line leaves its row. Returns the lines used.
        /// </summary>
        public int ImportLines(List<string> lines)
        {
            int used = Math.Min(lines.Count, Items.Count);
            SetEdits(Enumerable.Range(0, used).Where(i => lines[i].Length > 0).Select(i =>
            {
                var e = Items[i];
                string s = lines[i];
                if (e.Ext.Length > 0 && s.EndsWith(e.Ext, StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - e.Ext.Length);
                return (e, s);
            }).ToList());
            return used;
        }

        /// <summary>
        /// After a rename (applied) the moved rows hold their files under the new names. After an
        /// undo the rows whose files went back, found by path, hold the old names again.
        /// </summary>
        public void AfterMove(ApplyResult r, bool applied)
        {
            foreach (var m in r.Done)
            {
                var e = applied ? m.Entry : Items.FirstOrDefault(x => x.Path.Equals(m.From, StringComparison.OrdinalIgnoreCase));
                if (e == null) continue;
                e.SetPath(Paths.ToNormal(m.To));
                e.Edit = null;
            }
            undo.Clear();
            Recompute();
        }
    }
}
