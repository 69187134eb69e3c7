/*
 * Drives the program's self-check mode with a script of commands per test and asserts on the
 * tab-separated lines it logs, such as ADD, ROW, IMPORT and APPLY. Each test makes its own temp
 * folder, puts files in it, runs the commands in the order given and checks for exit code 0 before
 * matching text. A ROW line carries the index, old name, new name, status, a label and a D or F
 * flag, so changing that column order breaks every row assertion here. The last test also edits
 * the saved settings file on disk and loads it in-process.
 */
using System.IO;
using System.Text;
using Xunit;

namespace FileRenamer.Tests
{
    /// <summary>The name list and its rules, through `--test` as the program checks itself.</summary>
    public class DocTests
    {
        [Fact]
        public void AddsFolderFilesSubfoldersOrTheFolderItself()
        {
            // Files go in subfolder f, so the missing path "none" can sit beside it in the same
            // temp root.
            string d = Run.TempDir(), f = Path.Combine(d, "f");
            Run.Touch(f, "a.txt"); Run.Touch(f, "b.txt"); Run.Touch(f, "in/c.txt");
            // The first add of f finds a.txt and b.txt, and the second add of the same folder
            // finds nothing new. After clear, sub=1 lets the add reach into subfolders. After
            // another clear, addself adds f itself.
            var (code, log) = Run.Test(d, "add=" + f, "add=" + f, "clear", "sub=1", "add=" + f, "clear", "addself=" + f,
                "add=" + Path.Combine(d, "none"), "preview");
            Assert.Equal(0, code);
            Assert.Contains("ADD add found=2 skipped=0 total=2", log);
            Assert.Contains("ADD add found=0 skipped=2 total=2", log);   // 이미 목록에 있음
            // With sub=1 the nested in/c.txt counts as well, so 2 + 1 = 3; the clear before it
            // emptied the list, so nothing is skipped.
            Assert.Contains("ADD add found=3 skipped=0 total=3", log);
            // addself adds the folder as a single entry, which is row 0 with D in the last column.
            Assert.Contains("ADD addself found=1 skipped=0 total=1", log);
            // A missing path gives an ADDSKIP line with the message and the path, and the run
            // still exits with 0.
            Assert.Contains("ADDSKIP\t찾을 수 없습니다. | " + Path.Combine(d, "none"), log);
            Assert.Contains("ROW\t0\tf\tf\tSame\t그대로\tD", log);
        }

        [Fact]
        public void EachRuleMakesTheNewNameInOrder()
        {
            string d = Run.TempDir();
            // Only the copied photo has a taken time, which the date and time formats of the
            // second preview read.
            File.Copy(Run.Data("photo.jpg"), Path.Combine(d, "IMG 1.JPG"));
            Run.Touch(d, "IMG 2.txt");
            // ruleon takes a rule index. The first preview runs rules 0 to 2. Then rule 2 is
            // switched off and rule 3 on, with datefmt and timefmt set, for the second preview.
            var (code, log) = Run.Test(d, "add=" + d, "pair=IMG |사진=", "prefix=새_", "numsep=-", "pad=3", "extlower=1",
                "ruleon=0", "ruleon=1", "ruleon=2", "preview", "ruleoff=2", "ruleon=3", "datefmt=yyyyMMdd", "timefmt=_HHmmss", "preview");
            Assert.Equal(0, code);
            // The pair replaces "IMG " in the stem, the prefix goes before that, and the counter,
            // padded to 3 digits and joined with numsep, goes in front of everything; extlower
            // turns .JPG into .jpg.
            Assert.Contains("ROW\t0\tIMG 1.JPG\t001-새_사진=1.jpg\tChanged", log);
            // The counter goes up by one per row in list order, so the second file gets 002.
            Assert.Contains("ROW\t1\tIMG 2.txt\t002-새_사진=2.txt\tChanged", log);
            // Rule 3 puts the taken date and time, datefmt followed by timefmt, in front where the
            // counter was.
            Assert.Contains("ROW\t0\tIMG 1.JPG\t20240506_070809_새_사진=1.jpg\tChanged", log);
        }

        [Fact]
        public void ConflictsAndInvalidNamesAreShownAndNotRenamed()
        {
            string d = Run.TempDir();
            Run.Touch(d, "a.txt"); Run.Touch(d, "b.txt"); Run.Touch(d, "c.txt"); Run.Touch(d, "taken.txt");
            // edit=index|stem keeps the extension. "same" and "SAME" collide even though their
            // case differs, and "taken" collides with taken.txt already on disk. The second round
            // tries a colon, the reserved name con, and 252 x's plus ".txt", which makes 256
            // characters.
            var (code, log) = Run.Test(d, "add=" + Path.Combine(d, "a.txt"), "add=" + Path.Combine(d, "b.txt"), "add=" + Path.Combine(d, "c.txt"),
                "edit=0|same", "edit=1|SAME", "edit=2|taken", "preview", "edit=0|a:b", "edit=1|con", "edit=2|" + new string('x', 252), "preview", "apply");
            Assert.Equal(0, code);
            Assert.Contains("ROW\t0\ta.txt\tsame.txt\tConflict", log);
            Assert.Contains("ROW\t1\tb.txt\tSAME.txt\tConflict", log);
            Assert.Contains("ROW\t2\tc.txt\ttaken.txt\tConflict", log);
            Assert.Contains("ROW\t0\ta.txt\ta:b.txt\tInvalid", log);
            Assert.Contains("ROW\t1\tb.txt\tcon.txt\tInvalid", log);
            Assert.Contains("xxx.txt\tInvalid", log);
            // Rows shown as Invalid are neither renamed nor counted as skipped.
            Assert.Contains("APPLY done=0 skipped=0", log);
        }

        [Fact]
        public void EditRevertAndUndoEdit()
        {
            string d = Run.TempDir();
            Run.Touch(d, "a.txt"); Run.Touch(d, "b.txt");
            // edit=1|p_b gives the same name the prefix rule already makes for b.txt.
            var (code, log) = Run.Test(d, "add=" + d, "prefix=p_", "ruleon=1", "edit=0|mine", "edit=1|p_b", "preview",
                "revert=0", "preview", "undoedit", "undoedit", "undoedit", "preview");
            Assert.Equal(0, code);
            // Removing \r makes the multi-line match work whatever line ending the log uses.
            Assert.Contains("PREVIEW n=2 active=2 edited=1\nROW\t0\ta.txt\tmine.txt\tEdited", log.Replace("\r", ""));
            Assert.Contains("ROW\t1\tb.txt\tp_b.txt\tChanged", log);   // 규칙과 같은 고침은 남지 않음
            // revert=0 drops row 0's edit, so row 0 goes back to the rule result and edited falls
            // to 0.
            Assert.Contains("PREVIEW n=2 active=2 edited=0\nROW\t0\ta.txt\tp_a.txt\tChanged", log.Replace("\r", ""));
            // Only edit=0 and revert=0 count as undo steps, so two undos succeed and the third
            // finds nothing left.
            Assert.Contains("UNDOEDIT ok\nUNDOEDIT ok\nUNDOEDIT none", log.Replace("\r", ""));
            // Undoing the revert and then the edit leaves row 0 at the rule result p_a.txt again.
            Assert.EndsWith("ROW\t0\ta.txt\tp_a.txt\tChanged\t바뀜\tF\nROW\t1\tb.txt\tp_b.txt\tChanged\t바뀜\tF\n", log.Replace("\r", ""));
        }

        [Fact]
        public void ImportsKoreanAnsiAndUtf16TextAndExportsUtf8()
        {
            string d = Run.TempDir();
            Run.Touch(d, "a.jpg"); Run.Touch(d, "b.jpg"); Run.Touch(d, "c.jpg");
            string ansi = Path.Combine(d, "names.txt"), wide = Path.Combine(d, "wide.txt"), outp = Path.Combine(d, "out.txt");
            File.WriteAllBytes(ansi, Encoding.GetEncoding(949).GetBytes("가을.jpg\r\n\r\n겨울\r\n남는 줄\r\n"));
            // With Encoding.Unicode the file is UTF-16 with a byte order mark; lines= only lists
            // what it reads.
            File.WriteAllText(wide, "봄\n", Encoding.Unicode);
            var (code, log) = Run.Test(d, "add=" + d + "/a.jpg", "add=" + d + "/b.jpg", "add=" + d + "/c.jpg",
                "lines=" + wide, "import=" + ansi, "export=" + outp, "preview");
            Assert.Equal(0, code);
            Assert.Contains("LINES n=1\nLINE\t봄\n", log.Replace("\r", ""));
            Assert.Contains("IMPORT used=3 lines=4", log);
            // The export writes the new names one per line, each ending in CRLF.
            Assert.Equal("가을.jpg\r\nb.jpg\r\n겨울.jpg\r\n", File.ReadAllText(outp, Encoding.UTF8));
            // 0xEF is the first byte of the UTF-8 byte order mark.
            Assert.Equal(0xEF, File.ReadAllBytes(outp)[0]);
        }

        [Fact]
        public void SortsByNaturalNameAndTakenTimeMovesAndChecks()
        {
            string d = Run.TempDir();
            // Natural order puts a2 before a10 because 2 < 10, while ordinal order would put a10
            // first.
            Run.Touch(d, "a10.txt"); Run.Touch(d, "a2.txt");
            File.Copy(Run.Data("photo.jpg"), Path.Combine(d, "z.jpg"));   // 2024년에 찍음: 찍은 때 순서로 맨 앞
            // sort=0 orders by name and sort=2 by taken time. move=0|2 moves row 0 to position 2,
            // and check=1|0 unchecks row 1 before numbering is switched on.
            var (code, log) = Run.Test(d, "add=" + d, "sort=1", "sort=0", "preview", "sort=2", "preview",
                "move=0|2", "check=1|0", "numsep=_", "ruleon=2", "preview");
            string l = log.Replace("\r", "");
            Assert.Equal(0, code);
            Assert.Contains("ROW\t0\ta2.txt\ta2.txt\tSame\t그대로\tF\nROW\t1\ta10.txt\ta10.txt\tSame\t그대로\tF\nROW\t2\tz.jpg", l);
            Assert.Contains("ROW\t0\tz.jpg\tz.jpg\tSame\t그대로\tF\nROW\t1\ta10.txt", l);   // 나머지는 수정한 때 순서
            // After the move the order is a10, a2, z. The unchecked a2 is Off and gets no number,
            // so the counter goes 01, 02 over the checked rows only.
            Assert.Contains("ROW\t0\ta10.txt\t01_a10.txt\tChanged\t바뀜\tF\nROW\t1\ta2.txt\ta2.txt\tOff\t빠짐 (체크 안 함)\tF\nROW\t2\tz.jpg\t02_z.jpg\tChanged", l);
        }

        [Fact]
        public void SettingsSaveAndLoadBackAndABadLineKeepsTheDefault()
        {
            string d = Run.TempDir();
            // "a=b|c|d" and "x|" test that a pair with extra separators or an empty replacement
            // survives saving.
            var (code, log) = Run.Test(d, "defaults", "pair=a=b|c|d", "pair=x|", "prefix=새로운_", "numstart=7", "ruleon=3", "saveload");
            Assert.Equal(0, code);
            Assert.Contains("defaults on=0000 extlower=0 numpos=0 numsep=_ timefmt= datefmt=yyyy-MM-dd sort=0", log);
            // "same" means the settings loaded back equal the ones saved.
            Assert.Contains("SAVELOAD same ", log);
            // on= holds one digit per rule, so 0001 means only rule 3 is on.
            Assert.Contains("on=0001 pair=a=b|c|d pair=x| prefix=새로운_ numstart=7", log);
            // 켤 때 읽는 것과 같은 Settings.Load: 잘못된 줄은 기본값으로
            string file = Path.Combine(d, ".data", "KestrelApps", "renamer", "settings.txt");
            // numstart gets a value that won't parse, and a line with no key=value form is added.
            File.WriteAllText(file, File.ReadAllText(file).Replace("numstart=7", "numstart=x\nno line"));
            // This makes the in-process Settings.Load read the same .data folder the test run
            // wrote to.
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(d, ".data"));
            var s = Settings.Load();
            // The bad numstart falls back to its default of 1, while the lines around it still
            // load.
            Assert.Equal(1, s.Rules.NumStart);
            Assert.Equal("새로운_", s.Rules.Prefix);
        }
    }
}
