/*
 * Renames entries on disk in two passes and records the finished moves, so that the latest batch
 * can be reversed. Apply numbers each batch one above the recorded number and writes the record
 * only if something moved. Undo replays the record backwards, then writes a header-only record,
 * which Last reads as nothing to undo. The record file is the only shared state and is read fresh
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FileRenamer
{
    // 디스크에서 이름 바꾸기와 마지막 한 번 되돌리기.
    // 기록(DataDir\last.txt): 첫 줄 "번호\t시각", 그 뒤 한 줄에 하나씩 "F|D\t원래 경로\t바뀐 경로".
    static class Renamer
    {
        /// <summary>
        /// Text is the first original file name plus a count of the others. For example, three
        /// moves starting from a.jpg give "a.jpg 외 2개".
        /// </summary>
        public class LastInfo { public int Files, Folders; public List<Moved> Items; public string Text; public DateTime Time; }

        const string TimeFmt = "yyyy-MM-dd HH:mm:ss", Taken = "같은 이름이 이미 있습니다";
        static string Record => Path.Combine(AppInfo.DataDir, "last.txt");
        // 윈도우는 이름의 대소문자를 가리지 않음
        static readonly StringComparer Cmp = Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        public static ApplyResult Apply(List<Entry> entries, CancellationToken token = default, IProgress<int> progress = null)
        {
            // Number returns 0 when no record exists, so the first batch is 1.
            int batch = Number() + 1;
            var r = Move(entries.Select(e => (e, e.Path, Path.Combine(e.Folder, e.NewName), e.IsDir)).ToList(), batch, token, progress);
            // 바꾼 것이 없으면 앞의 기록을 그대로 둠
            if (r.Done.Count > 0) Save(batch, r.Done);
            return r;
        }

        public static ApplyResult Undo()
        {
            var li = Last();
            if (li == null) return new ApplyResult();
            // The batch number is taken from the record and not advanced, so the next Apply
            // continues from it.
            int batch = li.Items[0].Batch;
            // Moves run in reverse order from each To back to its From, with no entry, token or
            // progress, so an undo cannot be stopped.
            var r = Move(Enumerable.Reverse(li.Items).Select(m => ((Entry)null, m.To, m.From, m.IsDir)).ToList(), batch, default, null);
            Save(batch, new Moved[0]);   // 번호만 남기고 기록을 비움
            return r;
        }

        public static LastInfo Last()
        {
            try
            {
                // A missing file, bad header, short line or parse failure all end in the catch and
                // return null.
                var lines = File.ReadAllLines(Record, Encoding.UTF8);
                var head = lines[0].Split('\t');
                var items = lines.Skip(1).Select(l => l.Split('\t'))
                    .Select(p => new Moved { IsDir = p[0] == "D", From = p[1], To = p[2], Batch = int.Parse(head[0]) }).ToList();
                // A header-only record, as Undo leaves it, means there is nothing to undo.
                if (items.Count == 0) return null;
                return new LastInfo
                {
                    Items = items, Files = items.Count(m => !m.IsDir), Folders = items.Count(m => m.IsDir),
                    Time = DateTime.ParseExact(head[1], TimeFmt, CultureInfo.InvariantCulture),
                    Text = Path.GetFileName(items[0].From) + (items.Count > 1 ? $" 외 {items.Count - 1}개" : ""),
                };
            }
            catch { return null; }   // 기록이 없거나 읽을 수 없음
        }

        static int Number()
        {
            try { return int.Parse(File.ReadLines(Record).First().Split('\t')[0]); } catch { return 0; }
        }

        static void Save(int batch, IEnumerable<Moved> done) =>
            File.WriteAllLines(Record, new[] { batch + "\t" + DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture) }
                .Concat(done.Select(m => (m.IsDir ? "D\t" : "F\t") + m.From + "\t" + m.To)), Encoding.UTF8);

        // 두 단계: 모두 같은 폴더의 임시 이름으로 옮긴 뒤 새 이름으로. 맞바꾸기·줄줄이·대소문자만 바꾸기도 잃는 파일이 없음.
        static ApplyResult Move(List<(Entry e, string from, string to, bool dir)> list, int batch, CancellationToken token, IProgress<int> progress)
        {
            var r = new ApplyResult();
            // Compared with Cmp, so a target held by another item of this batch is not a clash.
            // For example, a swap of a.jpg and b.jpg, or "A.JPG" to "a.jpg" on Windows, goes
            // through.
            var sources = new HashSet<string>(list.Select(x => x.from), Cmp);
            var temp = new List<(Entry e, string from, string to, bool dir, string tmp)>();
            int n = 0;
            // Cancellation is checked only in this first pass. The second pass always runs over
            // everything in temp.
            foreach (var x in list)
            {
                if (token.IsCancellationRequested) { r.Canceled = true; break; }
                // The temporary name sits in the source's own folder, made of "~" and 12 hex
                // digits from a new GUID.
                string tmp = Path.Combine(Path.GetDirectoryName(x.from), "~" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
                // 새 이름을 이번에 바꾸지 않는 것이 쓰고 있음
                if (Exists(x.to) && !sources.Contains(x.to)) r.Skipped.Add((Path.GetFileName(x.from), Taken));
                else
                    try { Go(x.from, tmp, x.dir); temp.Add((x.e, x.from, x.to, x.dir, tmp)); }
                    catch (Exception ex) { r.Skipped.Add((Path.GetFileName(x.from), Why(ex))); }
                // Every item tried is counted, whether it was skipped or moved.
                progress?.Report(++n);
            }
            // 임시 이름까지 간 것은 멈춰도 끝까지: 새 이름이 안 되면 원래 이름으로 돌려 놓고 건너뜀
            foreach (var x in temp)
            {
                try
                {
                    Go(x.tmp, x.to, x.dir);
                    r.Done.Add(new Moved { Entry = x.e, From = x.from, To = x.to, IsDir = x.dir, Batch = batch });
                }
                catch (Exception ex)
                {
                    // If moving back to the original name also fails, the file stays under its
                    // temporary name and the reason says so.
                    string why = Exists(x.to) ? Taken : Why(ex);
                    try { Go(x.tmp, x.from, x.dir); } catch { why += " (임시 이름 " + Path.GetFileName(x.tmp) + "으로 남음)"; }
                    r.Skipped.Add((Path.GetFileName(x.from), why));
                }
            }
            return r;
        }

        public static bool Exists(string p) => File.Exists(Paths.ToLong(p)) || Directory.Exists(Paths.ToLong(p));

        static void Go(string a, string b, bool dir)
        {
            if (dir) Directory.Move(Paths.ToLong(a), Paths.ToLong(b)); else File.Move(Paths.ToLong(a), Paths.ToLong(b));
        }

        /// <summary>
        /// FileNotFound and DirectoryNotFound derive from IOException, so they must be tested
        /// before the general IOException case.
        /// </summary>
        static string Why(Exception x) =>
            x is FileNotFoundException || x is DirectoryNotFoundException ? "파일이 없습니다 (옮겨지거나 지워짐)" :
            x is UnauthorizedAccessException ? "권한이 없거나 다른 프로그램이 쓰는 중" :
            x is IOException ? "다른 프로그램이 쓰는 중" : x.Message;
    }
}
