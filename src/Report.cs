/*
 * Builds a diagnostic text from the app, OS, runtime, settings summary and optional drive details
 * plus the caller's lines. A dialog shows that text read-only next to a free-text box and a reply
 * address, and sends all three as form fields. The dialog holds one CancellationTokenSource for
 * the send in progress. Closing the window cancels it, and the click handler checks that token
 * after the await so it never updates controls of a closed form. Sending never throws; failures
 * come back as text shown in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileRenamer {
    /// <summary>
    /// Failure reports: the text a report carries, and sending it to the report URL.
    /// </summary>
    static class Report {
        /// <summary>
        /// Lines appear in a fixed order: name and version, OS, runtime and settings, then the
        /// drive only when a folder is given, then the caller's lines. They are joined with \n.
        /// </summary>
        public static string Info(Settings s, IList<string> lines, string folder) {
            List<string> ls = new List<string> {
                AppInfo.Name + " " + AppInfo.VersionText,
                "OS: " + RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture,
                "런타임: " + RuntimeInformation.FrameworkDescription,
                "설정: " + s.Summary()
            };
            if (folder != null) ls.Add("드라이브: " + Paths.DriveText(folder));
            ls.AddRange(lines);
            return string.Join("\n", ls);
        }

        /// <summary>
        /// POSTs multipart/form-data with the fields body, mail and info and each file as "file".
        /// Returns null on a success status, else a short reason; never throws.
        /// </summary>
        public static async Task<string> SendAsync(string url, string body, string mail, string info, List<string> files, CancellationToken token) {
            try {
                // A send that gets no response within 30 seconds fails. The client and form are
                // disposed once the response arrives or an exception leaves.
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (MultipartFormDataContent form = new MultipartFormDataContent()) {
                    form.Add(new StringContent(body), "body");
                    form.Add(new StringContent(mail), "mail");
                    form.Add(new StringContent(info), "info");
                    // Each file is read whole into memory and added under the same field name
                    // "file" with its own name. ReportForm passes an empty list.
                    foreach (string f in files) form.Add(new ByteArrayContent(File.ReadAllBytes(f)), "file", Path.GetFileName(f));
                    using (HttpResponseMessage r = await http.PostAsync(url, form, token))
                        return r.IsSuccessStatusCode ? null : string.Format("서버가 받지 않았습니다 ({0} {1})", (int)r.StatusCode, r.ReasonPhrase);
                }
            }
            catch (Exception ex) {
                // User cancellation is checked first because it also throws TaskCanceledException.
                // Without this check, closing the window would read as a timeout.
                if (token.IsCancellationRequested) return "보내기를 멈췄습니다";
                // 시간 초과는 취소 예외로 온다. 그 밖에는 가장 안쪽 예외가 까닭을 말한다 (예: 연결 거부).
                if (ex is TaskCanceledException) return "보내지 못했습니다: 응답 시간 초과";
                while (ex.InnerException != null) ex = ex.InnerException;
                // For example, a refused connection reports the innermost socket message, not the
                // outer HTTP wrapper.
                return "보내지 못했습니다: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// The report window: what will be sent, the user's words and reply mail, Send and Close.
    /// Closing it during a send cancels the send.
    /// </summary>
    class ReportForm : Form {
        /// <summary>
        /// The same scaling as the main window, so the dialog follows the chosen size.
        /// </summary>
        static int S(int v) { return (int)(v * Ui.Dpi * Ui.Scale); }
        static Padding P(int l, int t, int r, int b) { return new Padding(S(l), S(t), S(r), S(b)); }

        CancellationTokenSource cts;

        public ReportForm(Settings settings, IList<string> lines, string folder) {
            AutoScaleMode = AutoScaleMode.None; Text = "오류 신고"; Icon = AppInfo.AppIcon; Font = Ui.Font; BackColor = AppInfo.Back;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            // The fixed dialog grows and shrinks to fit the table of controls.
            StartPosition = FormStartPosition.CenterParent; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            string info = Report.Info(settings, lines, folder);
            TableLayoutPanel root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = P(16, 14, 16, 12), Dock = DockStyle.Fill };
            root.Controls.Add(new Label { Text = "문제를 알려 주세요", AutoSize = true, Font = new Font("맑은 고딕", 10.5f * Ui.Scale, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 25, 25), Margin = P(0, 0, 0, 6) });
            root.Controls.Add(new Label { Text = "아래 정보와 적어 주신 내용을 만든 곳에 보냅니다. 파일 자체는 보내지 않습니다.", AutoSize = true,
                ForeColor = AppInfo.Dim, Margin = P(0, 0, 0, 8), MaximumSize = new Size(S(440), 0) });
            // The line breaks become \r\n because a multi-line TextBox breaks lines only on CRLF.
            root.Controls.Add(new TextBox { Text = info.Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical,
                Size = new Size(S(440), S(96)), ForeColor = AppInfo.AccentDark, BackColor = Color.FromArgb(253, 240, 231), Margin = P(0, 0, 0, 10) });
            root.Controls.Add(new Label { Text = "무엇을 하다가 어떻게 되었나요?", AutoSize = true, Margin = P(0, 0, 0, 4) });
            TextBox words = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Size = new Size(S(440), S(90)), Margin = P(0, 0, 0, 10) };
            root.Controls.Add(words);
            root.Controls.Add(new Label { Text = "답장 받을 메일 (적지 않아도 됩니다)", AutoSize = true, Margin = P(0, 0, 0, 4) });
            TextBox mail = new TextBox { Text = settings.Mail, Width = S(440), Margin = P(0, 0, 0, 10) };
            root.Controls.Add(mail);

            TableLayoutPanel bottom = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = P(0, 4, 0, 0) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label status = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = AppInfo.Dim, MaximumSize = new Size(S(250), 0) };
            bottom.Controls.Add(status, 0, 0);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0) };
            RoundButton send = new RoundButton { Text = "보내기", Look = ButtonLook.Accent, Font = Ui.Bold, Size = new Size(S(88), S(30)), Margin = P(6, 0, 0, 0) };
            Button close = new Button { Text = "닫기", Size = new Size(S(88), S(30)), UseVisualStyleBackColor = true, Margin = P(6, 0, 0, 0) };
            buttons.Controls.AddRange(new Control[] { send, close });
            bottom.Controls.Add(buttons, 1, 0);
            root.Controls.Add(bottom);
            Controls.Add(root);
            // Esc presses close, which closes the dialog and cancels any send.
            CancelButton = close;

            send.Click += async (s, e) => {
                // Disabled at once, so a second click cannot start another send.
                send.Enabled = false;
                status.ForeColor = AppInfo.Dim; status.Text = "보내는 중…";
                // The trimmed address is saved before sending, so it is kept even when the send
                // fails.
                settings.Mail = mail.Text.Trim();
                settings.Save();
                // A non-null cts tells FormClosing that a send is in flight.
                CancellationTokenSource c = cts = new CancellationTokenSource();
                string r = await Report.SendAsync(settings.ReportUrl, words.Text, settings.Mail, info, new List<string>(), c.Token);
                // 보내는 중에 닫았으면 창은 이미 없다
                if (c.IsCancellationRequested) return;
                // Cleared before the status update, so a later close has nothing to cancel.
                cts = null;
                // 보냈으면 두 번 보내지 않게 버튼을 끈 채로 둔다
                send.Enabled = r != null;
                // Green for success and red for a failure reason, and after a failure the button
                // is enabled again for a retry.
                status.ForeColor = r == null ? AppInfo.Ok : AppInfo.Bad;
                status.Text = r ?? "보냈습니다. 고맙습니다.";
            };
            close.Click += (s, e) => Close();
            // Cancels only a send in flight; the dialog closes either way.
            FormClosing += (s, e) => { if (cts != null) cts.Cancel(); };
            Shot.AttachAuto(this);
        }
    }
}
