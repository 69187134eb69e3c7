/*
 * Checks renames on disk and the record that outlives one run: one Run.Test applies names, then a
 * separate run in the same temp folder undoes them from what the first left behind. Files are
 * compared by name and by content, so a swap shows up as contents trading places. Also covers
 * reading a photo's taken time and the Start menu shortcut commands.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FileRenamer.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Ordinal order puts upper-case first, since 'C' (0x43) &lt; 'a' (0x61), so C.jpg comes
        /// before a.txt.
        /// </summary>
        static string[] Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x, System.StringComparer.Ordinal).ToArray();

        [Fact]
        public void SwapAndCaseOnlyRenameThenUndoAfterRestart()
        {
            string dir = Run.TempDir(), files = Path.Combine(dir, "files");
            // Each file gets its own content, so the swap can be seen by reading the files.
            Run.Touch(files, "a.txt", "A"); Run.Touch(files, "b.txt", "B"); Run.Touch(files, "C.JPG", "C");
            // a and b swap names, each taking the name the other holds, and C.JPG changes only in
            // case; all three must go through. last shows nothing before the apply and a summary
            // after it.
            var r = Run.Test(dir, "last", "add=" + files, "extlower=1", "edit=0|b", "edit=1|a", "apply", "last");
            Assert.Equal(0, r.Code);
            Assert.Contains("LAST (none)", r.Log);
            Assert.Contains("APPLY done=3 skipped=0", r.Log);
            Assert.Contains("LAST files=3 folders=0 items=3 text=a.txt 외 2개", r.Log);
            Assert.Equal(new[] { "C.jpg", "a.txt", "b.txt" }, Names(files));
            Assert.Equal("B", File.ReadAllText(Path.Combine(files, "a.txt")));
            Assert.Equal("A", File.ReadAllText(Path.Combine(files, "b.txt")));

            // A fresh run undoes from the saved record, brings back the old names and contents,
            // and clears last.
            r = Run.Test(dir, "undo", "last");
            Assert.Contains("UNDO done=3 skipped=0", r.Log);
            Assert.Contains("LAST (none)", r.Log);
            Assert.Equal(new[] { "C.JPG", "a.txt", "b.txt" }, Names(files));
            Assert.Equal("A", File.ReadAllText(Path.Combine(files, "a.txt")));
        }

        [Fact]
        public void UndoSkipsAFileDeletedSince()
        {
            string dir = Run.TempDir(), files = Path.Combine(dir, "files");
            Run.Touch(files, "x1.txt"); Run.Touch(files, "x2.txt");
            Assert.Contains("APPLY done=2 skipped=0", Run.Test(dir, "add=" + files, "prefix=새_", "ruleon=1", "apply").Log);
            File.Delete(Path.Combine(files, "새_x1.txt"));
            var r = Run.Test(dir, "undo", "last");
            // The deleted file gets a SKIP line, the other is restored, and the record is cleared
            // anyway.
            Assert.Contains("UNDO done=1 skipped=1", r.Log);
            Assert.Contains("SKIP\t새_x1.txt\t파일이 없습니다", r.Log);
            Assert.Contains("LAST (none)", r.Log);
            Assert.Equal(new[] { "x2.txt" }, Names(files));
        }

        [Fact]
        public void ExifTakenTime()
        {
            string dir = Run.TempDir();
            // Run.Touch returns the path, which is passed on as the argument; a text file has no
            // taken time.
            var r = Run.Test(dir, "exif=" + Run.Data("photo.jpg"), "exif=" + Run.Touch(dir, "note.txt"));
            Assert.Contains("EXIF photo.jpg => 2024-05-06 07:08:09", r.Log);
            Assert.Contains("EXIF note.txt => (none)", r.Log);
        }

        [Fact]
        public void StartMenuShortcutRegisterFixUnregister()
        {
            string dir = Run.TempDir(), moved = Path.Combine(dir, "moved"), bin = Path.GetDirectoryName(Run.Exe);
            string programs = Path.Combine(dir, ".config", "Microsoft", "Windows", "Start Menu", "Programs");
            // A shortcut under the old name; registering from the moved exe must remove it.
            string old = Run.Touch(programs, "Kestrel's File Renamer.lnk");
            // 옮기기 전 자리의 exe가 바로 가기를 만듦
            Directory.CreateDirectory(moved);
            // The exe is copied with the two libraries beside it so that it starts from the new
            // folder.
            foreach (var f in new[] { "FileRenamer.exe", "MetadataExtractor.dll", "XmpCore.dll" }) File.Copy(Path.Combine(bin, f), Path.Combine(moved, f));
            using (var p = Run.StartExe(Path.Combine(moved, "FileRenamer.exe"), dir, "--test", "start=register")) p.WaitForExit();
            Assert.False(File.Exists(old));

            string link = Path.Combine(programs, "Kestrel File Renamer.lnk");
            var lines = Run.Test(dir, "start=", "start=fix", "start=unregister", "start=fix", "start=register").Log
                .Split('\n').Where(l => l.StartsWith("start=")).ToArray();
            // start= reports the moved exe. fix points the link at the running exe. unregister
            // removes it, and a fix after that finds nothing to fix. register creates it again.
            Assert.Equal(new[] { "start=" + Path.Combine(moved, "FileRenamer.exe"), "start=" + Run.Exe, "start=(none)", "start=(none)", "start=" + Run.Exe },
                lines.Select(l => l.Split('\t')[0]));
            // Splitting on '\n' leaves a trailing '\r', so it is trimmed before the match.
            Assert.All(lines, l => Assert.EndsWith("\tlink=" + link, l.TrimEnd('\r')));
            Assert.True(File.Exists(link));
        }
    }
}
