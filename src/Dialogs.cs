/*
 * Builds the renamer's small modal dialogs: choosing how dropped folders are added, confirming a
 * rename or an undo, and reporting the results. Each public method creates a Small form and adds
 * buttons whose DialogResult encodes the user's choice. It then calls Finish so the button row
 * comes last, attaches Shot.AttachAuto, shows the form modally and maps the result to a return
 * value. Pixel sizes go through S, which multiplies by Ui.Dpi times Ui.Scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FileRenamer {
    static class Dialogs {
        /// <summary>
        /// Combined scale factor, for example Dpi 1.5 and Scale 1 give 1.5, so S(30) is 45; the int
        /// cast truncates fractions.
        /// </summary>
        static float K { get { return Ui.Dpi * Ui.Scale; } }
        static int S(int v) { return (int)(v * K); }
        static Padding P(int l, int t, int r, int b) { return new Padding(S(l), S(t), S(r), S(b)); }
        /// <summary>
        /// Button width is the larger of the scaled minimum and the measured text plus S(24)
        /// padding; with K = 1, a minimum of 88 and text 120 wide, the result is 144.
        /// </summary>
        static int W(string text, Font font, int w) { return Math.Max(S(w), TextRenderer.MeasureText(text, font).Width + S(24)); }

        static RoundButton Accent(string t, int w = 88) {
            return new RoundButton { Text = t, Look = ButtonLook.Accent, Font = Ui.Bold, Size = new Size(W(t, Ui.Bold, w), S(30)), Margin = P(6, 0, 0, 0) };
        }

        static Button Plain(string t, int w = 88) {
            return new Button { Text = t, Size = new Size(W(t, Ui.Font, w), S(30)), UseVisualStyleBackColor = true, Margin = P(6, 0, 0, 0) };
        }

        public enum FolderChoice { Cancel, Files, Itself }

        public static FolderChoice AskFolder(IWin32Window owner, IList<string> folders, ref bool sub) {
            // Only the first three folder names are shown. TrimEnd('\\') makes a path such as
            // C:\Photos\ yield "Photos" instead of an empty name.
            List<string> names = folders.Take(3).Select(x => System.IO.Path.GetFileName(x.TrimEnd('\\'))).ToList();
            // A single folder is named on its own; several are shown as a count, and an ellipsis
            // is added when there are more than three.
            string what = folders.Count == 1 ? "[" + names[0] + "] 폴더" :
                string.Format("폴더 {0}개 ({1}{2})", folders.Count, string.Join(", ", names), folders.Count > 3 ? " …" : "");
            Small small = new Small("폴더 넣기", "폴더를 어떻게 넣을까요?",
                what + "\n· 폴더 안 파일 넣기: 안에 있는 파일들의 이름을 바꿉니다\n· 폴더 자체 넣기: 폴더 이름을 바꿉니다");
            CheckBox cb = new CheckBox { Text = "하위 폴더 안 파일도 넣기 (폴더 안 파일 넣기일 때)", AutoSize = true, Checked = sub, Margin = P(0, 0, 0, 8) };
            small.Root.Controls.Add(cb);
            RoundButton files = Accent("폴더 안 파일 넣기", 140); files.DialogResult = DialogResult.Yes;
            Button item = Plain("폴더 자체 넣기", 120); item.DialogResult = DialogResult.No;
            Button cancel = Plain("취소", 88); cancel.DialogResult = DialogResult.Cancel;
            small.Buttons.Controls.AddRange(new Control[] { files, item, cancel });
            small.AcceptButton = files; small.CancelButton = cancel;
            small.Shown += (s, e) => files.Focus();
            small.Finish();
            Shot.AttachAuto(small);
            DialogResult r;
            using (small) { r = small.ShowDialog(owner); }
            // sub is written back whichever button closed the dialog, including Cancel.
            sub = cb.Checked;
            // Yes and No map to the two folder choices; any other result, such as closing the
            // window with its title-bar button, counts as Cancel.
            if (r == DialogResult.No) return FolderChoice.Itself;
            if (r == DialogResult.Yes) return FolderChoice.Files;
            return FolderChoice.Cancel;
        }

        public static bool Confirm(IWin32Window owner, int files, int folders, int edited, int problems) {
            // Wording covers three cases: files and folders, only folders, or only files.
            string what = folders > 0
                ? (files > 0 ? string.Format("파일 {0}개·폴더 {1}개", files, folders) : string.Format("폴더 {0}개", folders))
                : string.Format("파일 {0}개", files);
            List<string> notes = new List<string>();
            // Notes appear only when their count is positive; the undo hint is always added last.
            if (edited > 0) notes.Add(string.Format("직접 고친 이름 {0}개 포함", edited));
            if (problems > 0) notes.Add(string.Format("겹치거나 쓸 수 없는 {0}개(빨간 줄)는 빠집니다", problems));
            notes.Add("바꾼 뒤 [되돌리기]로 한 번에 원래 이름으로 돌릴 수 있습니다.");
            Small small = new Small("바꾸기", what + " 이름을 바꿀까요?", string.Join("\n", notes));
            RoundButton ok = Accent("바꾸기", 88); ok.DialogResult = DialogResult.OK;
            Button cancel = Plain("취소", 88); cancel.DialogResult = DialogResult.Cancel;
            small.Buttons.Controls.AddRange(new Control[] { ok, cancel });
            small.AcceptButton = ok; small.CancelButton = cancel;
            small.Shown += (s, e) => ok.Focus();
            small.Finish();
            Shot.AttachAuto(small);
            using (small) { return small.ShowDialog(owner) == DialogResult.OK; }
        }

        public static bool ConfirmUndo(IWin32Window owner, Renamer.LastInfo li) {
            // Same wording rule as Confirm, but it uses the counts and time stored for the last
            // rename.
            string what = li.Folders > 0
                ? string.Format("파일 {0}개·폴더 {1}개", li.Files, li.Folders)
                : string.Format("파일 {0}개", li.Files);
            Small small = new Small("되돌리기", what + "를 원래 이름으로 돌릴까요?",
                string.Format("{0:yyyy-MM-dd HH:mm}에 바꾼 이름입니다. 그 뒤에 옮기거나 지운 파일은 건너뜁니다.", li.Time));
            RoundButton ok = Accent("되돌리기", 88); ok.DialogResult = DialogResult.OK;
            Button cancel = Plain("취소", 88); cancel.DialogResult = DialogResult.Cancel;
            small.Buttons.Controls.AddRange(new Control[] { ok, cancel });
            small.AcceptButton = ok; small.CancelButton = cancel;
            small.Finish();
            Shot.AttachAuto(small);
            using (small) { return small.ShowDialog(owner) == DialogResult.OK; }
        }

        /// <summary>
        /// Returns true only when the user presses the undo button (DialogResult.Retry). That
        /// button is offered only after a non-undo run that renamed something, so the caller can
        /// start an undo straight away.
        /// </summary>
        public static bool Done(IWin32Window owner, ApplyResult r, bool undo, Action report) {
            string head = r.Done.Count == 0
                ? (undo ? "되돌린 이름이 없습니다" : "바꾼 이름이 없습니다")
                : (undo ? string.Format("{0}개를 원래 이름으로 돌렸습니다", r.Done.Count) : string.Format("{0}개 이름을 바꿨습니다", r.Done.Count));
            // Marks a run that was stopped partway; the count still reflects what finished.
            if (r.Canceled) head += " (멈춤)";
            Small small = new Small(undo ? "되돌리기" : "바꾸기", head,
                !undo && r.Done.Count > 0 ? "잘못 바꿨으면 [되돌리기]를 누르세요. (나중에 창 아래 [되돌리기]로도 됨)" : "");
            if (r.Skipped.Count > 0) {
                // Lists the first eight skipped entries as name and reason, then a line giving the
                // rest; for example, 11 skipped entries show eight lines plus a line for the other
                // 3.
                List<string> ls = r.Skipped.Take(8).Select(x => "· " + x.Item1 + " — " + x.Item2).ToList();
                if (r.Skipped.Count > 8) ls.Add(string.Format("· 그 밖에 {0}개", r.Skipped.Count - 8));
                small.Box(string.Format("건너뜀 {0}개\n", r.Skipped.Count) + string.Join("\n", ls));
                RoundButton be = Ui.OutlineButton("오류 신고", W("오류 신고", Ui.Font, 88));
                be.Height = S(28); be.Anchor = AnchorStyles.Left;
                be.Click += (s, e) => { if (report != null) report(); };
                // Column 0 of BottomRow sits to the left of the right-aligned buttons; when report
                // is null, the button does nothing.
                small.BottomRow.Controls.Add(be, 0, 0);
            }
            if (!undo && r.Done.Count > 0) {
                Button undoBtn = Plain("되돌리기", 88); undoBtn.DialogResult = DialogResult.Retry;
                small.Buttons.Controls.Add(undoBtn);
            }
            RoundButton close = Accent("닫기", 88); close.DialogResult = DialogResult.OK;
            small.Buttons.Controls.Add(close);
            // The close button is both Accept and Cancel, so Enter and Escape both return OK and
            // therefore false.
            small.AcceptButton = close; small.CancelButton = close;
            small.Shown += (s, e) => close.Focus();
            small.Finish();
            Shot.AttachAuto(small);
            using (small) { return small.ShowDialog(owner) == DialogResult.Retry; }
        }

        /// <summary>
        /// Auto-sizing fixed dialog with a bold headline and optional grey text. AutoScaleMode is
        /// None because all sizes are already scaled through S. Content rows stack in Root in the
        /// order they are added.
        /// </summary>
        sealed class Small : Form {
            public readonly TableLayoutPanel Root;
            public readonly FlowLayoutPanel Buttons;
            public readonly TableLayoutPanel BottomRow;
            public Small(string title, string head, string text, Color? headColor = null) {
                AutoScaleMode = AutoScaleMode.None; Text = title; Icon = AppInfo.AppIcon; Font = Ui.Font; BackColor = AppInfo.Back;
                FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
                Root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = P(16, 14, 16, 12), Dock = DockStyle.Fill };
                // The headline font size is multiplied only by Ui.Scale, while pixel sizes use the
                // full factor K.
                Root.Controls.Add(new Label { Text = head, AutoSize = true, Font = new Font("맑은 고딕", 10.5f * Ui.Scale, FontStyle.Bold),
                    ForeColor = headColor ?? Color.FromArgb(25, 25, 25), Margin = P(0, 0, 0, 6), MaximumSize = new Size(S(440), 0) });
                // An empty text adds no label, for example in Done after an undo.
                if (!string.IsNullOrEmpty(text))
                    Root.Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = AppInfo.Dim, Margin = P(0, 0, 0, 12), MaximumSize = new Size(S(440), 0) });
                // The percent column takes the spare width on the left and the auto-size column
                // holds Buttons on the right; MinimumSize keeps the row at least S(390) wide.
                BottomRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = P(0, 4, 0, 0),
                    MinimumSize = new Size(S(390), 0) };
                BottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                BottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                Buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0) };
                BottomRow.Controls.Add(Buttons, 1, 0);
                Controls.Add(Root);
            }
            /// <summary>
            /// Appends a highlighted notice label to Root; it must be called before Finish so it
            /// sits above the button row.
            /// </summary>
            public void Box(string text) {
                Root.Controls.Add(new Label {
                    Text = text, AutoSize = true, ForeColor = AppInfo.AccentDark, BackColor = Color.FromArgb(253, 240, 231),
                    Padding = P(8, 6, 8, 6), Margin = P(0, 0, 0, 10), MaximumSize = new Size(S(440), 0), MinimumSize = new Size(S(390), 0),
                    BorderStyle = BorderStyle.FixedSingle
                });
            }
            /// <summary>
            /// Adds the button row as Root's last row, so it must be called once, after all other
            /// content has been added.
            /// </summary>
            public void Finish() {
                Root.Controls.Add(BottomRow);
            }
        }
    }
}
