/*
 * Gathers files into a Doc, shows them in a NameGrid, edits the RuleSet kept in settings, and runs
 * renames and undo through Renamer. Every rule control writes one key into settings.Rules and
 * calls Recalc, which may first load photo times before the doc recomputes. The doc's Changed
 * event then reloads the grid and the counts line. Long jobs go through Work, which locks the
 * window, runs on the thread pool and keeps cts set until the job ends, so cts also serves as the
 * busy flag that Add and closing check. Changing the scale disposes and rebuilds every control, so
 * anything that must survive the rebuild lives in settings, doc or fields such as newer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileRenamer
{
    /// <summary>
    /// 큰 창: 넣기·목록·규칙·순서·가져오기/내보내기·바꾸기·되돌리기·메뉴·새 버전 알림이 만나는 곳.
    /// 크기를 바꾸면 컨트롤을 모두 새로 만든다 (고른 값은 settings와 doc에 있다).
    /// </summary>
    class MainForm : Form
    {
        readonly Settings settings;
        readonly Doc doc;
        readonly ToolTip tip = new ToolTip();
        NameGrid grid;
        Label counts, status;
        Button stop, undo, rename;
        LinkLabel news;
        Control bottom;
        CancellationTokenSource cts;   // 찾기·바꾸기·되돌리기 중이면 null 아님
        Task taken;                    // 찍은 때를 읽는 중
        bool newer;                    // 새 버전이 있음

        internal NameGrid Grid => grid;

        /// <summary>
        /// K is the screen DPI factor times the user's chosen scale, and S truncates the result.
        /// For example, Dpi 1.25 with Scale 1.5 gives K 1.875, so S(100) is 187.
        /// </summary>
        static float K => Ui.Dpi * Ui.Scale;
        static int S(int v) => (int)(v * K);
        static Padding P(int l, int t, int r, int b) => new Padding(S(l), S(t), S(r), S(b));
        const string Txt = "텍스트 파일 (*.txt;*.csv)|*.txt;*.csv|모든 파일 (*.*)|*.*";

        public MainForm(Settings settings, string[] paths)
        {
            this.settings = settings;
            // Ui.Scale is set before Build so that every S call made while the controls are built
            // already uses the saved scale.
            Ui.Scale = settings.Scale;
            doc = new Doc(settings.Rules);
            AutoScaleMode = AutoScaleMode.None; Text = AppInfo.Name + " " + AppInfo.VersionText; Icon = AppInfo.AppIcon;
            BackColor = AppInfo.Back; StartPosition = FormStartPosition.CenterScreen; AllowDrop = true;
            Build();
            ClientSize = new Size(S(1060), S(680));
            MinimumSize = new Size(S(760), S(480));
            // Subscribed once here rather than in Build, so rebuilding never adds a second
            // handler. Reload reads the grid field, which always points at the newest grid.
            doc.Changed += Reload;
            // The update check and the paths passed at start wait for Shown, so any folder
            // question or message box from Add appears over a visible window.
            Shown += (s, e) =>
            {
                if (!AppInfo.Store) CheckUpdate();
                if (paths != null) Add(paths);
            };
            Shot.AttachAuto(this);
        }

        /// <summary>스크린샷용: 묻지 않고 넣고, after(doc)로 고친 뒤 다시 계산한다.</summary>
        public void Demo(string[] paths, Dialogs.FolderChoice choice, Action<Doc> after)
        {
            doc.Append(doc.Collect(paths, choice, settings.Sub).Found);
            // Sorting by taken time (mode 2) needs the times loaded first, and Wait blocks until
            // they are.
            if (settings.Sort == 2) doc.LoadTakenAsync().Wait();
            doc.Sort(settings.Sort);   // 넣기처럼 빈 목록은 고른 순서로
            after(doc);
            Recalc();
        }

        // ---- 화면 만들기
        void Build()
        {
            // Disposing Controls[0] removes it from the collection, so the loop ends when no
            // controls remain. Layout stays suspended until every docked control is back.
            SuspendLayout();
            while (Controls.Count > 0) Controls[0].Dispose();
            Font = Ui.Font;
            RuleSet r = settings.Rules;

            // The grid forwards its drag events to the form's own handlers, so dropping onto the
            // grid behaves like dropping onto the window.
            grid = new NameGrid { Dock = DockStyle.Fill, Doc = doc, AllowDrop = true };
            grid.ApplyScale(K);
            grid.Hint += t => status.Text = t;
            grid.Toggled += Counts;
            grid.DragEnter += (s, e) => OnDragEnter(e);
            grid.DragDrop += (s, e) => OnDragDrop(e);

            // 규칙: 켜고 끄는 상자와 그 옵션
            var side = new FlowLayoutPanel { Dock = DockStyle.Left, Width = S(300), FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = P(12, 2, 6, 8) };
            var pairs = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Size = new Size(S(250), S(64)),
                Margin = P(20, 0, 0, 2), Text = string.Join("\r\n", r.Pairs.Select(p => p[0] + "|" + p[1])) };
            // Every edit rebuilds the whole pair list. "pairs" is set to empty first and then each
            // non-empty line is set as one "pair", so the rule always mirrors the box's current
            // lines and deleted lines drop out.
            pairs.TextChanged += (s, e) =>
            {
                r.Set("pairs", "");
                foreach (string l in pairs.Lines) if (l.Length > 0) r.Set("pair", l);
                Recalc();
            };
            var ext = new CheckBox { Text = "확장자를 소문자로 (.JPG → .jpg)", AutoSize = true, Checked = r.ExtLower, Margin = P(0, 14, 0, 0) };
            ext.CheckedChanged += (s, e) => Opt("extlower", ext.Checked ? "1" : "0");
            // The date and time boxes are kept in variables only so that tooltips can be attached
            // to them.
            Control datefmt = Field(r.DateFmt, 96, v => Opt("datefmt", v)), timefmt = Field(r.TimeFmt, 80, v => Opt("timefmt", v));
            tip.SetToolTip(datefmt, "yyyy 연 · MM 월 · dd 일 (예: yyyy-MM-dd)");
            tip.SetToolTip(timefmt, "HH 시 · mm 분 · ss 초, 날짜 뒤에 붙음 (예: _HHmmss)");
            side.Controls.AddRange(new Control[]
            {
                Rule(RuleId.Replace, "바꾸기"),
                new Label { Text = "한 줄에 하나: 찾을 글자|바꿀 글자", AutoSize = true, ForeColor = AppInfo.Dim, Margin = P(20, 0, 0, 2) }, pairs,
                Rule(RuleId.Prefix, "앞에 붙이기"), Row(Field(r.Prefix, 200, v => Opt("prefix", v))),
                Rule(RuleId.Number, "번호"),
                Row(L("시작"), Num(r.NumStart, 999999, v => Opt("numstart", v)), L("자릿수"), Num(r.PadDigits, 9, v => Opt("pad", v))),
                Row(L("위치"), Pick(r.NumPos, 60, i => Opt("numpos", i.ToString()), "앞", "뒤"), L("사이 글자"), Field(r.NumSep, 40, v => Opt("numsep", v))),
                Rule(RuleId.Date, "날짜"),
                Row(Pick(r.DateKind, 120, i => Opt("datekind", i.ToString()), "찍은 때 (사진)", "수정한 때"), L("사이 글자"), Field(r.DateSep, 40, v => Opt("datesep", v))),
                Row(L("날짜"), datefmt, L("시각"), timefmt),
                ext,
            });

            // 위: 로고, 넣기, 순서, 가져오기·내보내기, 새 버전
            Image logo = AppInfo.Logo;
            // Visible follows the newer field, so a new-version notice found before a rescale
            // stays shown after the rebuild.
            news = new LinkLabel { Text = "새 버전", AutoSize = true, Visible = newer, Font = Ui.Bold, LinkColor = AppInfo.Accent, Margin = P(14, 8, 0, 0) };
            news.LinkClicked += (s, e) => Open(AppInfo.PageUrl);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = P(8, 6, 8, 6), BackColor = Color.White };
            // The order combo stores its index in settings.Sort before sorting. Index 2 is taken
            // time, which loads photo times first inside SortBy.
            top.Controls.AddRange(new Control[]
            {
                new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(S(30) * logo.Width / logo.Height, S(30)), Margin = P(0, 0, 10, 0) },
                B("파일 넣기", AddFiles), B("폴더 넣기", AddFolder), B("목록 비우기", doc.Clear),
                L("   순서"), Pick(settings.Sort, 100, async i => await SortBy(settings.Sort = i), "이름순", "수정한 때", "찍은 때"),
                B("위로", () => MoveSel(-1), 40), B("아래로", () => MoveSel(1), 40),
                B("이름 가져오기", Import), B("이름 내보내기", Export), news,
            });

            // 아래: 개수·안내 줄, 멈추기, 되돌리기, 바꾸기
            counts = new Label { AutoSize = true, Margin = P(0, 4, 0, 0) };
            status = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = P(0, 3, 0, 0) };
            // Stop only cancels whatever cts is set. When nothing runs, cts is null and the click
            // does nothing.
            stop = B("멈추기", () => cts?.Cancel());
            undo = Ui.OutlineButton("되돌리기", S(110));
            undo.Height = S(34);
            undo.Click += async (s, e) => await Undo(true);
            rename = new RoundButton { Text = "이름 바꾸기", Look = ButtonLook.Accent, Font = Ui.Bold, Size = new Size(S(130), S(34)), Margin = P(8, 0, 0, 0) };
            // 고치던 칸의 값을 넣은 뒤(표가 BeginInvoke로 넣는다) 바꾼다
            rename.Click += (s, e) => { grid.EndEdit(); BeginInvoke(new Action(Rename)); };
            // The first column takes all spare width and pushes the three buttons right. Counts
            // and status stack in rows 0 and 1, and each button spans both rows.
            var bot = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 4, Padding = P(10, 6, 10, 8) };
            bot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bot.Controls.Add(counts, 0, 0);
            bot.Controls.Add(status, 0, 1);
            Control[] right = { stop, undo, rename };
            for (int i = 0; i < 3; i++) { bot.Controls.Add(right[i], i + 1, 0); bot.SetRowSpan(right[i], 2); }

            // 메뉴: 시작 메뉴, 크기, 도움말
            var add = new ToolStripMenuItem("시작 메뉴에 추가", null, (s, e) => Try(StartMenu.Register));
            var del = new ToolStripMenuItem("시작 메뉴에서 빼기", null, (s, e) => Try(StartMenu.Unregister));
            var start = new ToolStripMenuItem("시작 메뉴", null, add, del);
            // Registration is queried each time the submenu opens. Add shows a check, and remove
            // is enabled, only when a registered exe is found.
            start.DropDownOpening += (s, e) => del.Enabled = add.Checked = StartMenu.RegisteredExe() != null;
            var size = new ToolStripMenuItem("크기");
            foreach (int pc in new[] { 100, 125, 150 })
                size.DropDownItems.Add(new ToolStripMenuItem(pc + "%", null, (s, e) =>
                {
                    // Both settings and Ui.Scale are updated, so the rebuild and the next launch
                    // both use the new size. For example, 125 gives 1.25.
                    settings.Scale = Ui.Scale = pc / 100f;
                    BeginInvoke(new Action(Build));   // 메뉴가 제 일을 마친 뒤에 새로 만든다
                }) { Checked = (int)Math.Round(Ui.Scale * 100) == pc });
            var help = new ToolStripMenuItem("도움말");
            // Each tuple is deconstructed per iteration, so every menu item's lambda opens its own
            // url.
            foreach (var (t, u) in new[] { ("사용법", AppInfo.HowtoUrl), ("묻고 답하기", AppInfo.QnaUrl), ("프로그램 소개", AppInfo.PageUrl), ("홈페이지", AppInfo.HomeUrl) })
                help.DropDownItems.Add(t, null, (s, e) => Open(u));
            var menu = new MenuStrip { Font = Ui.Font, BackColor = Color.White };
            menu.Items.AddRange(new ToolStripItem[] { start, size, help });
            foreach (ToolStripMenuItem m in menu.Items) m.DropDown.Font = Ui.Font;

            // 도킹은 뒤에 넣은 것부터: 메뉴, 아래, 위, 왼쪽, 나머지는 표
            Controls.AddRange(new Control[] { grid, side, top, bottom = bot, menu });
            MainMenuStrip = menu;
            ResumeLayout();
            // Fills the new grid from the doc. Ready(false) then puts the buttons into the idle
            // state and labels undo with the last batch.
            Reload();
            Ready(false);
        }

        /// <summary>
        /// The minimum width w is scaled, so the default 64 becomes about 80 at K 1.25. The button
        /// still grows to fit its text.
        /// </summary>
        Button B(string t, Action a, int w = 64)
        {
            var b = new Button { Text = t, AutoSize = true, MinimumSize = new Size(S(w), S(30)), UseVisualStyleBackColor = true, Margin = P(0, 0, 4, 0) };
            b.Click += (s, e) => a();
            return b;
        }

        Label L(string t) => new Label { Text = t, AutoSize = true, Margin = P(4, 7, 2, 0) };

        /// <summary>
        /// One non-wrapping line of option controls, indented 16 under its rule checkbox.
        /// </summary>
        FlowLayoutPanel Row(params Control[] cs)
        {
            var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = P(16, 0, 0, 2) };
            f.Controls.AddRange(cs);
            return f;
        }

        CheckBox Rule(RuleId id, string t)
        {
            // Checked is set in the initializer, before the handler is attached, so building the
            // panel never triggers Recalc.
            var c = new CheckBox { Text = t, Font = Ui.Bold, AutoSize = true, Checked = settings.Rules.Is(id), Margin = P(0, 12, 0, 2) };
            c.CheckedChanged += (s, e) =>
            {
                // Unchecking also calls doc.RuleOff for that rule before the recompute.
                settings.Rules.On[(int)id] = c.Checked;
                if (!c.Checked) doc.RuleOff(id);
                Recalc();
            };
            return c;
        }

        TextBox Field(string v, int w, Action<string> on)
        {
            // Text is set before the handler is attached, so the initial value causes no callback.
            var b = new TextBox { Text = v, Width = S(w) };
            b.TextChanged += (s, e) => on(b.Text);
            return b;
        }

        NumericUpDown Num(int v, int max, Action<string> on)
        {
            // Minimum stays at 0, so v must lie between 0 and max, or setting Value throws.
            // Changes reach on as decimal text, for example "5".
            var n = new NumericUpDown { Maximum = max, Value = v, Width = S(66) };
            n.ValueChanged += (s, e) => on(n.Value.ToString());
            return n;
        }

        ComboBox Pick(int i, int w, Action<int> on, params string[] items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(w), Margin = P(0, 3, 4, 0) };
            c.Items.AddRange(items);
            // The index is set before the handler is attached, so only the user's later choices
            // call on.
            c.SelectedIndex = i;
            c.SelectedIndexChanged += (s, e) => on(c.SelectedIndex);
            return c;
        }

        // ---- 목록
        void Reload()
        {
            grid.Reload();
            Counts();
        }

        void Counts()
        {
            // Shows the total, the rows that will change, the hand-edited rows and the bad rows.
            // For example, 10 files with 7 active, 2 edited and 1 conflict give "10개 · 바꿀 이름 7개 ·
            // …". An empty list shows a hint instead.
            List<Entry> it = doc.Items;
            counts.Text = it.Count == 0 ? "파일이나 폴더를 이 창에 끌어다 놓거나 [파일 넣기]·[폴더 넣기]를 누르세요"
                : string.Format("{0:N0}개 · 바꿀 이름 {1:N0}개 · 직접 고침 {2:N0}개 · 겹치거나 쓸 수 없음 {3:N0}개",
                    it.Count, it.Count(x => x.Active), doc.EditedCount, it.Count(Bad));
        }

        /// <summary>
        /// Unchecked rows are not counted even when they conflict or are invalid.
        /// </summary>
        static bool Bad(Entry x) => x.Checked && (x.State == RowState.Conflict || x.State == RowState.Invalid);

        /// <summary>일하는 동안 창을 잠그고, 되돌리기 버튼을 마지막 바꾸기에 맞춘다.</summary>
        void Ready(bool busy)
        {
            // The bottom panel stays enabled so that stop can still be pressed. Rename lives in
            // that panel, so it is locked separately.
            foreach (Control c in Controls) if (c != bottom) c.Enabled = !busy;
            rename.Enabled = !busy;
            // Always hidden here. Work shows it again after calling Ready(true), but only when the
            // job is stoppable.
            stop.Visible = false;
            Renamer.LastInfo last = Renamer.Last();
            undo.Enabled = !busy && last != null;
            undo.Text = last == null ? "되돌리기" : "되돌리기 · " + last.Text;
            // The width is the text width plus S(28), clamped between S(110) and S(380). For
            // example, 200 pixels of text at K 1 gives 228.
            undo.Width = Math.Min(S(380), Math.Max(S(110), TextRenderer.MeasureText(undo.Text, undo.Font).Width + S(28)));
            tip.SetToolTip(undo, last?.Text);
        }

        /// <summary>f를 스레드풀에서 돌린다. 안내 줄에 센 개수, stoppable이면 [멈추기].</summary>
        async Task<T> Work<T>(string what, Func<CancellationToken, IProgress<int>, T> f, bool stoppable = true)
        {
            Ready(true);
            stop.Visible = stoppable;
            status.Text = what + "…";
            // Setting cts here marks the window busy until the finally block clears it.
            var c = cts = new CancellationTokenSource();
            // 일하는 쪽은 센 개수만 적고, 안내 줄은 타이머가 고친다 (개수마다 화면에 보내면 그리기가 밀린다)
            var n = new Count();
            var tm = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
            // Tick runs on the UI thread and reads only the latest count, so the worker never
            // touches controls.
            tm.Tick += (s, e) => status.Text = what + "… " + n.N.ToString("N0") + "개";
            // Exceptions from f, including OperationCanceledException, reach the caller after the
            // finally block has restored the window.
            try { return await Task.Run(() => f(c.Token, n)); }
            finally
            {
                tm.Dispose();
                cts = null;
                Ready(false);
                status.Text = "";
            }
        }

        sealed class Count : IProgress<int>
        {
            /// <summary>
            /// Volatile because a pool thread writes the value while the UI timer reads it.
            /// </summary>
            public volatile int N;
            public void Report(int v) { N = v; }
        }

        // ---- 넣기
        async void Add(string[] paths)
        {
            // Ignored while another job runs or when no paths are given.
            if (cts != null || paths.Length == 0) return;
            var choice = Dialogs.FolderChoice.Files;
            List<string> dirs = paths.Where(Directory.Exists).ToList();
            // The folder question appears only when at least one path is a directory. The dialog
            // may update settings.Sub through ref, and Cancel aborts the whole add.
            if (dirs.Count > 0 && (choice = Dialogs.AskFolder(this, dirs, ref settings.Sub)) == Dialogs.FolderChoice.Cancel) return;
            Doc.CollectResult r;
            try { r = await Work("찾는 중", (t, p) => doc.Collect(paths, choice, settings.Sub, t, p)); }
            catch (OperationCanceledException) { status.Text = "넣기를 멈췄습니다"; return; }
            // Measured before Append, so only a list that started empty is sorted by the chosen
            // order. Otherwise new items keep their collected order.
            bool first = doc.Items.Count == 0;
            doc.Append(r.Found);
            if (first) await SortBy(settings.Sort);   // 빈 목록은 고른 순서로 채운다
            Recalc();
            // At most 8 skipped items are listed, with line breaks in each reason turned into
            // dashes. For example, 11 skipped items show 8 lines plus "그 밖에 3개".
            if (r.Skipped.Count > 0)
                MessageBox.Show(this, string.Format("넣지 않은 것 {0}개\n\n", r.Skipped.Count)
                    + string.Join("\n", r.Skipped.Take(8).Select(x => "· " + x.Replace("\n", " — ")))
                    + (r.Skipped.Count > 8 ? string.Format("\n· 그 밖에 {0}개", r.Skipped.Count - 8) : ""),
                    "넣기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void AddFiles()
        {
            using (var d = new OpenFileDialog { Multiselect = true, Title = "이름을 바꿀 파일" })
                if (d.ShowDialog(this) == DialogResult.OK) Add(d.FileNames);
        }

        void AddFolder()
        {
            using (var d = new FolderBrowserDialog { Description = "이름을 바꿀 파일이 든 폴더, 또는 이름을 바꿀 폴더" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // BlockedFolder returns a reason text, or null when the folder may be added.
                string why = Paths.BlockedFolder(d.SelectedPath);
                if (why != null) MessageBox.Show(this, why, "폴더 넣기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else Add(new[] { d.SelectedPath });
            }
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            // Only file drops are accepted, shown with the copy cursor.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            base.OnDragEnter(e);
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            // 끌어 온 프로그램을 붙잡지 않게, 물음은 놓기가 끝난 뒤에
            if (e.Data.GetData(DataFormats.FileDrop) is string[] a) BeginInvoke(new Action(() => Add(a)));
        }

        // ---- 규칙과 순서
        void Opt(string key, string v)
        {
            // Writes one rule option, then recalculates.
            settings.Rules.Set(key, v);
            Recalc();
        }

        /// <summary>날짜 규칙이 찍은 때를 쓰면 먼저 읽어 두고 다시 계산한다.</summary>
        async void Recalc()
        {
            // async void, so callers do not wait. The recompute runs only after photo times are
            // loaded, and only when the Date rule is on with kind 0, which is taken time.
            if (settings.Rules.Is(RuleId.Date) && settings.Rules.DateKind == 0) await Taken();
            doc.Recompute();
        }

        async Task Taken()
        {
            // Overlapping Recalc and SortBy calls share the one load in progress through taken. It
            // is cleared afterwards so that a later need starts a fresh load.
            if (!doc.NeedTaken) return;
            status.Text = "사진 찍은 때 읽는 중…";
            await (taken = taken ?? doc.LoadTakenAsync());
            taken = null;
            status.Text = "";
        }

        async Task SortBy(int mode)
        {
            if (mode == 2) await Taken();
            doc.Sort(mode);
        }

        void MoveSel(int d)
        {
            // The target index is the first selected row plus d. The selection then moves to the
            // rows that doc.Move returns.
            List<int> sel = grid.SelectedRowIndexes();
            if (sel.Count > 0) grid.SelectRows(doc.Move(sel, sel[0] + d));
        }

        // ---- 가져오기·내보내기
        void Import()
        {
            // Reads the chosen text file, splits it into lines and lets the grid apply them as new
            // names. Any failure appears as a warning through Try.
            using (var d = new OpenFileDialog { Title = "새 이름 가져오기 (한 줄에 하나)", Filter = Txt })
                if (d.ShowDialog(this) == DialogResult.OK) Try(() => grid.ImportLines(Doc.TextLines(Doc.ReadText(d.FileName))));
        }

        void Export()
        {
            using (var d = new SaveFileDialog { Title = "새 이름 내보내기", Filter = Txt, FileName = "새 이름.txt" })
                if (d.ShowDialog(this) == DialogResult.OK) Try(() => Doc.WriteText(d.FileName, doc.ExportText()));
        }

        void Try(Action a)
        {
            // Any exception becomes a warning box showing its message, so menu and import or
            // export actions never end the app.
            try { a(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // ---- 바꾸기·되돌리기
        async void Rename()
        {
            // The active entries are captured once, so the confirmation and Apply see the same
            // list. Folders are counted apart from files.
            List<Entry> act = doc.Items.Where(x => x.Active).ToList();
            int dirs = act.Count(x => x.IsDir);
            if (act.Count == 0) status.Text = "바꿀 이름이 없습니다";
            else if (Dialogs.Confirm(this, act.Count - dirs, dirs, doc.EditedCount, doc.Items.Count(Bad)))
            {
                // The job is stoppable. Items already moved to temporary names are still finished
                // by Renamer.Apply.
                ApplyResult r = await Work("바꾸는 중", (t, p) => Renamer.Apply(act, t, p));
                doc.AfterMove(r, true);
                // When Dialogs.Done returns true, the batch is undone at once without asking
                // again.
                if (Dialogs.Done(this, r, false, () => Report(r))) await Undo(false);
            }
        }

        async Task Undo(bool ask)
        {
            Renamer.LastInfo last = Renamer.Last();
            if (last == null || ask && !Dialogs.ConfirmUndo(this, last)) return;
            // Not stoppable, because Renamer.Undo takes no token.
            ApplyResult r = await Work("되돌리는 중", (t, p) => Renamer.Undo(), false);
            doc.AfterMove(r, false);
            Dialogs.Done(this, r, true, () => Report(r));
        }

        void Report(ApplyResult r)
        {
            // Each skip becomes one "name: reason" line. The first item's folder supplies the
            // drive information.
            using (var f = new ReportForm(settings, r.Skipped.Select(x => x.Item1 + ": " + x.Item2).ToList(), doc.Items.FirstOrDefault()?.Folder))
                f.ShowDialog(this);
        }

        // ---- 도움말·새 버전
        void Open(string url)
        {
            // Opens the url with the shell's default handler. On failure, the url is shown so it
            // can be copied.
            try { Process.Start(url); }
            catch { MessageBox.Show(this, "브라우저를 열지 못했습니다.\n" + url, AppInfo.Name); }
        }

        /// <summary>
        /// 버전 파일은 앱 Id마다 버전을 적은 JSON: {"renamer": "1.0.4.0", ...}.
        /// 읽지 못하면(그리고 KESTREL_UPDATE_URL이 없으면) 다른 앱의 버전 파일을 읽는다. 실패는 조용히.
        /// </summary>
        async void CheckUpdate()
        {
            // Runs on a pool thread. The fallback file is read only when the primary fails and the
            // environment variable is unset.
            string v = await Task.Run(() => Latest(AppInfo.UpdateUrl)
                ?? (Environment.GetEnvironmentVariable("KESTREL_UPDATE_URL") == null ? Latest(AppInfo.VersionUrlFallback) : null));
            try { if (new Version(v) > new Version(AppInfo.Version)) news.Visible = newer = true; }
            catch { }
        }

        static string Latest(string url)
        {
            try
            {
                using (var w = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // Captures the quoted digits and dots that follow the app's Id key in the
                    // downloaded text.
                    Match m = Regex.Match(w.DownloadString(url), "\"" + AppInfo.Id + "\"\\s*:\\s*\"([\\d.]+)\"");
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            catch { return null; }
        }

        // ---- 닫기
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 바꾸는 중에는 닫지 않고 멈춘다 (되돌리기 기록을 남기도록)
            if (cts != null) { e.Cancel = true; cts.Cancel(); }
            // A close cancelled during a job leaves the window open, so the user closes it again
            // once the job has stopped.
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Saves everything kept in settings, including scale, sort, rules and the folder
            // choice.
            settings.Save();
            base.OnFormClosed(e);
        }
    }
}
