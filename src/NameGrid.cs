using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace FileRenamer;

/// <summary>
/// 이름 칸만 바로 고치게 한 표. 엑셀처럼 누르는 대로 글자가 들어간다.
/// 셀 입력창 모양·붙여 넣기·줄 끝 Enter/Tab 이동까지 맞춘다.
/// 가상 모드라 행이 수천 개여도 그리는 것만 부른다.
/// </summary>
internal class NameGrid : DataGridView
{
    /// <summary>
    /// These indexes must match the AddRange order below.
    /// </summary>
    public const int ColChk = 0, ColNum = 1, ColOld = 2, ColNew = 3, ColState = 4;

    public Doc? Doc;

    /// <summary>고치는 칸 오른쪽에 확장자를 보이는 글씨</summary>
    private Label? extLabel;

    private const int WM_KEYDOWN = 0x0100, WM_CHAR = 0x0102, WM_IME_STARTCOMPOSITION = 0x010D;
    private const int EM_SETMARGINS = 0xD3, EC_RIGHTMARGIN = 2;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    /// <summary>체크표 칸을 눌렀을 때 (선택한 줄에도 같은 상태를 넣는다)</summary>
    public event Action? Toggled;

    /// <summary>아래 안내줄 한 줄이 나올 때</summary>
    public event Action<string>? Hint;

    /// <summary>지금 고치는 줄 (없으면 -1)</summary>
    private int editingRow = -1;

    private static readonly Color Blue = Color.FromArgb(31, 78, 154);
    private static readonly Color Green = Color.FromArgb(29, 122, 51);
    private static readonly Color Red = Color.FromArgb(200, 40, 30);
    private static readonly Color EditBlue = Color.FromArgb(20, 50, 120);
    private static readonly Color Grey = Color.FromArgb(130, 130, 130);
    private static readonly Color SelBack = Color.FromArgb(253, 236, 222);   // 고르면 살짝만 색이 돈다

    public NameGrid()
    {
        DoubleBuffered = true;
        VirtualMode = true;
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToResizeRows = false;
        AllowUserToOrderColumns = false;
        RowHeadersVisible = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        MultiSelect = true;
        EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;   // 칸을 고르고 글자를 치면 고치는 상태로 간다
        BorderStyle = BorderStyle.None;
        CellBorderStyle = DataGridViewCellBorderStyle.None;
        BackgroundColor = Color.White;
        EnableHeadersVisualStyles = false;
        ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White, ForeColor = Color.FromArgb(40, 40, 40),
            Font = Ui.Font, SelectionBackColor = Color.White,
            SelectionForeColor = Color.FromArgb(40, 40, 40), Padding = new(4, 0, 0, 0),
        };
        DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White, ForeColor = Color.FromArgb(25, 25, 25),
            Font = Ui.Font, SelectionBackColor = SelBack, SelectionForeColor = Color.FromArgb(25, 25, 25),
            Padding = new(4, 0, 2, 0), WrapMode = DataGridViewTriState.False,
        };
        ShowCellToolTips = true;
        // With StandardTab off, Tab stays inside the grid instead of moving focus to the next
        // control.
        StandardTab = false;

        var chk = new DataGridViewCheckBoxColumn
        {
            HeaderText = "", Width = 34, ReadOnly = true,
            Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        var num = new DataGridViewTextBoxColumn
        {
            HeaderText = "#", Width = 46, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        num.DefaultCellStyle.ForeColor = Grey;
        var old = new DataGridViewTextBoxColumn
        {
            HeaderText = "지금 이름", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 100, MinimumWidth = 120, SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        var nw = new DataGridViewTextBoxColumn
        {
            HeaderText = "변경될 이름 (엑셀처럼 고칠 수 있음)", ReadOnly = false,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 108,
            MinimumWidth = 120, SortMode = DataGridViewColumnSortMode.NotSortable,
            MaxInputLength = 255,
        };
        var st = new DataGridViewTextBoxColumn
        {
            HeaderText = "상태", Width = 200, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        Columns.AddRange(chk, num, old, nw, st);
    }

    /// <summary>크기를 바꾸면 행 높이와 칸 너비를 다시 맞춘다</summary>
    public void ApplyScale(float k)
    {
        // Fill columns size themselves, so only fixed sizes are scaled. At k = 1.5, rows are 36,
        // the header 42, the check column 51, # 69 and state 300.
        RowTemplate.Height = (int)(24 * k);
        ColumnHeadersHeight = (int)(28 * k);
        Columns[ColChk].Width = (int)(34 * k);
        Columns[ColNum].Width = (int)(46 * k);
        Columns[ColState].Width = (int)(200 * k);
    }

    private Entry? At(int row) => Doc is not null && row >= 0 && row < Doc.Items.Count ? Doc.Items[row] : null;
    private static bool Problem(Entry e) => e.State == RowState.Conflict || e.State == RowState.Invalid;

    /// <summary>줄 수가 다를 때만 다시 몫을 정한다. 체크표·상태 글씨를 고친 뒤에 쓴다.</summary>
    public void Reload()
    {
        int n = Doc?.Items.Count ?? 0;
        // The row count is reset only when it changes. An open editor is cancelled first, since
        // resetting drops the cached row values.
        if (RowCount != n)
        {
            if (IsCurrentCellInEditMode) CancelEdit();
            RowCount = n;   // 들어 있던 행의 값은 버리고 다시 부른다
        }
        Invalidate();
    }

    /// <summary>선택한 줄 번호. 선택이 없으면 지금 칸의 줄 하나.</summary>
    public List<int> SelectedRowIndexes()
    {
        var a = SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).Where(i => i >= 0).ToList();
        if (a.Count == 0 && CurrentCell is not null) a.Add(CurrentCell.RowIndex);
        // Results are sorted ascending, so callers treat index 0 as the topmost row.
        a.Sort();
        return a;
    }

    public void SelectRows(IEnumerable<int> rows)
    {
        var a = rows.ToList();
        if (a.Count == 0) return;
        // Assigning CurrentCell resets the selection, so it has to come before ClearSelection and
        // the Selected flags, not after.
        CurrentCell = this[ColNew, a[0]];   // 선택을 바꾸려면 칸을 옮겨야 한다
        ClearSelection();
        foreach (int i in a) if (i >= 0 && i < RowCount) Rows[i].Selected = true;
    }

    // ---- 보여 주기
    protected override void OnCellValueNeeded(DataGridViewCellValueEventArgs e)
    {
        var it = At(e.RowIndex);
        if (it is null) return;
        switch (e.ColumnIndex)
        {
            // Conflict and Invalid rows always show unchecked, whatever their stored Checked
            // value.
            case ColChk: e.Value = it.Checked && !Problem(it); break;
            case ColNum: e.Value = (e.RowIndex + 1).ToString(); break;
            case ColOld: e.Value = it.Name; break;
            // When no new name is set, the current name is shown.
            case ColNew: e.Value = it.NewName ?? it.Name; break;
            case ColState:
                e.Value = e.RowIndex == editingRow ? "고치는 중 · Enter·Tab 다음 줄" : it.Note; break;
        }
        base.OnCellValueNeeded(e);
    }

    protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
    {
        var it = At(e.RowIndex);
        if (it is not null && e.ColumnIndex > ColChk)
        {
            Color c = e.CellStyle.ForeColor;
            bool bold = false;
            // Colour precedence is problem red, then off grey, then a per-column colour.
            if (Problem(it)) c = Red;
            else if (it.State == RowState.Off) c = Grey;
            else if (e.ColumnIndex == ColNew) c = it.State == default ? Grey : Blue;
            else if (e.ColumnIndex == ColState)
            {
                if (e.RowIndex == editingRow) { c = EditBlue; bold = true; }
                else if (it.State == RowState.Changed) c = Green;
                else if (it.State == RowState.Edited) { c = EditBlue; bold = true; }
                else c = Grey;
            }
            else if (e.ColumnIndex == ColNum) c = Grey;
            e.CellStyle.ForeColor = c;
            // Selected cells keep the same colour, so the selection tint doesn't hide problem or
            // change colours.
            e.CellStyle.SelectionForeColor = c;
            if (bold) e.CellStyle.Font = Ui.Bold;
            if (e.ColumnIndex is ColOld or ColNew)
                e.CellStyle.Padding = new Padding(4, 0, 2, 0);
        }
        base.OnCellFormatting(e);
    }

    protected override void OnCellToolTipTextNeeded(DataGridViewCellToolTipTextNeededEventArgs e)
    {
        var it = At(e.RowIndex);
        if (it is not null)
        {
            if (e.ColumnIndex == ColOld) e.ToolTipText = it.Path + (it.IsDir ? "  (폴더)" : "");
            else if (e.ColumnIndex == ColNew) e.ToolTipText = "바로 입력하거나 F2·두 번 눌러 고침";
            else if (e.ColumnIndex == ColState) e.ToolTipText = it.Note;
        }
        base.OnCellToolTipTextNeeded(e);
    }

    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex == -1 && e.ColumnIndex == ColChk && Doc is not null)
        {
            e.PaintBackground(e.CellBounds, false);
            // This header glyph counts stored Checked values. An empty list shows unchecked, all
            // checked shows checked, and anything in between shows mixed.
            int all = Doc.Items.Count, on = Doc.Items.Count(x => x.Checked);
            var state = all > 0 && on == all ? CheckBoxState.CheckedNormal
                : on > 0 ? CheckBoxState.MixedNormal : CheckBoxState.UncheckedNormal;
            Size s = CheckBoxRenderer.GetGlyphSize(e.Graphics, state);
            CheckBoxRenderer.DrawCheckBox(e.Graphics,
                new Point(e.CellBounds.X + (e.CellBounds.Width - s.Width) / 2,
                          e.CellBounds.Y + (e.CellBounds.Height - s.Height) / 2), state);
            e.Handled = true;
            return;
        }
        base.OnCellPainting(e);
    }

    protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
    {
        base.OnColumnHeaderMouseClick(e);
        if (e.ColumnIndex != ColChk || Doc is null || Doc.Items.Count == 0) return;
        // If every row is checked, a header click unchecks all of them. Otherwise it checks all of
        // them.
        bool on = Doc.Items.All(x => x.Checked);
        Doc.SetChecked(Doc.Items, !on);
        Toggled?.Invoke();
    }

    protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
    {
        base.OnCellMouseClick(e);
        if (e.RowIndex < 0 || e.Button != MouseButtons.Left) return;
        if (e.ColumnIndex == ColChk)
        {
            var it = At(e.RowIndex);
            if (it is null) return;
            bool on = !it.Checked;                                            // 표시된 상태를 그대로 뒤집는다
            var sel = SelectedRowIndexes();
            // A click inside a multi-row selection applies to the whole selection. A click outside
            // it applies to the clicked row only.
            var rows = sel.Contains(e.RowIndex) && sel.Count > 1 ? sel : new List<int> { e.RowIndex };
            Doc!.SetChecked(rows.Select(At).Where(x => x is not null)!, on);
            Toggled?.Invoke();
            return;
        }
        // 다른 칸을 누르면 그 줄의 이름 칸으로 옮긴다 (Ctrl·Shift를 누른 채로 고르면
        // 줄 선택을 망치지 않게 그대로 둔다)
        if (ModifierKeys == Keys.None && CurrentCell is not null && CurrentCell.ColumnIndex != ColNew)
            CurrentCell = this[ColNew, e.RowIndex];
    }

    protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
    {
        base.OnCellDoubleClick(e);
        if (e.RowIndex < 0 || e.ColumnIndex == ColChk) return;
        CurrentCell = this[ColNew, e.RowIndex];
        BeginEdit(false);   // 누른 곳에 커서를 놓는다
    }

    // ---- 고치는 상태로 들어가기
    /// <summary>이름 칸이 아닌 곳을 고르고 곧바로 타자를 쳐도 이름 칸으로 바로 간다</summary>
    protected override bool ProcessKeyEventArgs(ref Message m)
    {
        if (m.Msg == WM_KEYDOWN || m.Msg == WM_CHAR)
        {
            // Keys pressed with Ctrl or Alt held are shortcuts, so they never move the cursor to
            // the name cell.
            if (!IsCurrentCellInEditMode && (ModifierKeys & (Keys.Control | Keys.Alt)) == 0)
                ToNameCell();
        }
        return base.ProcessKeyEventArgs(ref m);
    }

    /// <summary>`가`처럼 키가 따로 일어나는 글자는 글자를 맞추는 창에서 처음에 온다</summary>
    protected override void WndProc(ref Message m)
    {
        // Composed input such as Hangul starts with this message before any WM_CHAR. Moving now
        // makes the composed text land in the name cell.
        if (m.Msg == WM_IME_STARTCOMPOSITION && !IsCurrentCellInEditMode) ToNameCell();
        base.WndProc(ref m);
    }

    /// <summary>들고 있는 줄의 이름 칸으로 건너간다. 이미 고치는 중이면 그대로 둔다.</summary>
    private void ToNameCell()
    {
        if (CurrentCell is not null && CurrentCell.ColumnIndex != ColNew && !IsCurrentCellInEditMode)
        {
            var rows = SelectedRowIndexes();
            CurrentCell = this[ColNew, CurrentCell.RowIndex];
            // Setting CurrentCell collapses the selection to one row, so a multi-row selection is
            // re-applied here.
            if (rows.Count > 1) foreach (int i in rows) Rows[i].Selected = true;   // 칸을 옮기며 무너진 선택
        }
    }

    /// <summary>이름 칸만 고칠 수 있다</summary>
    protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
    {
        // Only the name column of a row that exists in Doc can be edited. Every other begin-edit
        // is cancelled.
        if (e.ColumnIndex != ColNew || At(e.RowIndex) is null)
        {
            e.Cancel = true;
            return;
        }
        editingRow = e.RowIndex;
        // The state column reads editingRow in OnCellValueNeeded, so this row has to be repainted
        // to show the editing hint.
        InvalidateRow(e.RowIndex);   // 상태 칸에 고치는 중 안내를 띄운다
        base.OnCellBeginEdit(e);
    }

    protected override void OnCellEndEdit(DataGridViewCellEventArgs e)
    {
        // editingRow is cleared before the repaint so the state cell goes back to its note. The
        // bounds check covers a row count that has shrunk in the meantime.
        int row = editingRow;
        editingRow = -1;
        if (row >= 0 && row < RowCount) InvalidateRow(row);
        base.OnCellEndEdit(e);
    }

    /// <summary>입력창에는 확장자를 뺀 이름만 넣고, 확장자는 오른쪽에 글씨로 붙인다</summary>
    protected override void OnEditingControlShowing(DataGridViewEditingControlShowingEventArgs e)
    {
        base.OnEditingControlShowing(e);
        var it = At(CurrentCell?.RowIndex ?? -1);
        if (e.Control is not TextBox tb || it is null) return;
        // The editor holds only the stem. The extension is shown as a separate label and can't be
        // typed over.
        tb.Text = it.NewStem ?? it.Stem;
        // One label is created and reused for every edit. It is re-parented into whichever text
        // box is current, and made anew when a text box was disposed with it (Mono's grid does).
        if (extLabel is null || extLabel.IsDisposed) extLabel = new Label
        {
            AutoSize = true, ForeColor = Grey, BackColor = Color.White, Dock = DockStyle.Right,
            Font = Ui.Font, Padding = new(0, 0, 2, 0), Cursor = Cursors.IBeam,
        };
        // Folders get no extension label. With ExtLower set, the label shows the lowercased
        // extension.
        string ext = it.IsDir ? "" : Doc!.Rules.ExtLower ? it.Ext.ToLowerInvariant() : it.Ext;
        extLabel.Text = ext;
        extLabel.Visible = ext.Length > 0;
        if (extLabel.Parent != tb) tb.Controls.Add(extLabel);

        void SetMargin()   // 글자가 확장자 글씨 밑으로 들어가지 않게 오른쪽 여백을 둔다
        {
            if (!tb.IsHandleCreated) return;
            int w = ext.Length > 0 ? extLabel!.PreferredWidth + 4 : 0;
            // EM_SETMARGINS takes the right margin in the high word of lParam, with EC_RIGHTMARGIN
            // in wParam. For example, a label 30 px wide gives w = 34, sent as 34 << 16.
            SendMessage(tb.Handle, EM_SETMARGINS, (IntPtr)EC_RIGHTMARGIN, (IntPtr)(w << 16));
        }

        // The editor's handle may not exist yet. In that case the margin is set once the handle is
        // created, because the message needs a window.
        if (tb.IsHandleCreated) SetMargin();
        else tb.HandleCreated += (s, a) => SetMargin();
    }

    /// <summary>고친 이름을 문서에 넣는다 (표가 값을 다 거둔 뒤에)</summary>
    protected override void OnCellValuePushed(DataGridViewCellValueEventArgs e)
    {
        base.OnCellValuePushed(e);
        var it = At(e.RowIndex);
        if (it is null || e.ColumnIndex != ColNew) return;
        string s = e.Value as string ?? "";
        if (s == it.NewStem) return;
        // SetEdits is queued with BeginInvoke, so the document changes only after this push event
        // has returned and the grid has finished committing.
        BeginInvoke(new Action(() => Doc!.SetEdits(new[] { (it, s) })));
    }

    /// <summary>Enter·Tab으로 다음 줄을 고치고, 붙여 넣기는 지금 칸과 그 아래로 들어간다</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // These keys are taken over only while focus is inside the grid and rows exist.
        if (Doc is not null && Doc.Items.Count > 0 && ContainsFocus)
        {
            bool editing = IsCurrentCellInEditMode;
            switch (keyData)
            {
                case Keys.Tab:
                case Keys.Enter:
                    StepEdit(1);   // 고치는 칸의 값을 먼저 거둔다 (못 거두면 멈춘다)
                    return true;
                case Keys.Shift | Keys.Tab:
                case Keys.Shift | Keys.Enter:
                    StepEdit(-1);
                    return true;
                case Keys.Control | Keys.V:
                    if (PasteKey(editing)) return true;
                    break;
                case Keys.Control | Keys.C:
                    if (!editing) { CopyNames(); return true; }
                    break;
                case Keys.Control | Keys.D:
                    if (!editing) { FillDown(); return true; }
                    break;
                case Keys.Control | Keys.Z:
                    if (!editing)
                    {
                        Hint?.Invoke(Doc.UndoEdit() ? "고친 것 하나 되돌림" : "되돌릴 고침이 없습니다");
                        return true;
                    }
                    break;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>앞(위 칸) 또는 뒤(아래 칸)로 한 줄 옮겨 가며 고친다. 끝 줄에서는 멈춘다.</summary>
    private void StepEdit(int step)
    {
        if (CurrentCell is null)
        {
            if (RowCount > 0) { CurrentCell = this[ColNew, 0]; BeginEdit(false); }
            return;
        }
        int row = CurrentCell.RowIndex;
        // If committing fails, the cursor stays on the current row.
        if (IsCurrentCellInEditMode && !EndEdit()) return;   // 고칫값·겹침을 확인하지 못하면 옮기지 않는다
        int next = row + step;
        // At the first or last row the cursor doesn't wrap. It only moves back to the name column.
        if (next < 0 || next >= RowCount)
        {
            if (CurrentCell.ColumnIndex != ColNew) CurrentCell = this[ColNew, row];
            return;
        }
        CurrentCell = this[ColNew, next];
        BeginEdit(false);
    }

    /// <summary>고치지 않을 때 쓰는 키에 엑셀의 쓰임새를 붙인다</summary>
    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        if (Doc is not null && Doc.Items.Count > 0 && !IsCurrentCellInEditMode)
        {
            switch (e.KeyData)
            {
                case Keys.F2:   // 이름 칸으로 옮겨 바로 고친다
                    ToNameCell();
                    BeginEdit(false);
                    return true;
                case Keys.Delete:   // 선택한 줄을 규칙대로 돌린다
                    Doc.Revert(SelectedRowIndexes().Select(At));
                    Hint?.Invoke("규칙대로 돌림");
                    return true;
                case Keys.Space:    // 선택한 줄 체크표 토글
                    var sel = SelectedRowIndexes().Select(At).Where(x => x is not null)!.ToList();
                    if (sel.Count > 0)
                    {
                        // All selected rows take the opposite of the first selected row's state,
                        // so a mixed selection becomes uniform.
                        Doc.SetChecked(sel, !sel[0].Checked);
                        Toggled?.Invoke();
                    }
                    return true;
            }
        }
        return base.ProcessDataGridViewKey(e);
    }

    /// <summary>Ctrl+D — 선택한 칸 아래부터 위 줄의 변경될 이름을 채운다</summary>
    private void FillDown()
    {
        var sel = SelectedRowIndexes();
        if (sel.Count == 0) return;
        if (sel.Count == 1)
        {
            int i = sel[0];
            if (i == 0) return;   // 첫 줄에는 채울 위 칸이 없다
            Doc!.SetEdits(new[] { (At(i)!, At(i - 1)!.NewStem ?? At(i - 1)!.Stem) });
        }
        else
        {
            // The selection is sorted, so sel[0] is the top row. Its stem is copied into every
            // other selected row.
            string src = At(sel[0])!.NewStem ?? At(sel[0])!.Stem;   // 맨 위 줄의 값을 나머지 줄에 넣는다
            Doc!.SetEdits(sel.Skip(1).Select(i => (At(i)!, src)));
        }
        Hint?.Invoke("위 칸 복사(Ctrl+D)");
    }

    /// <summary>변경될 이름을 줄바꿈으로 이은 글자를 클립보드에 올린다</summary>
    private void CopyNames()
    {
        var rows = SelectedRowIndexes();
        if (rows.Count == 0) return;
        try
        {
            // Joining with CRLF puts one name per row when pasted into a spreadsheet. A locked
            // clipboard fails silently, with no hint.
            Clipboard.SetText(string.Join("\r\n", rows.Select(i => At(i)!.NewName ?? At(i)!.Name)));
            Hint?.Invoke($"변경될 이름 {rows.Count}개 복사");
        }
        catch { }
    }

    /// <summary>줄바꿈(엑셀에서 온 것)으로 이어 받아, 위아래로 채운다</summary>
    private bool PasteKey(bool editing)
    {
        string text;
        try { text = Clipboard.GetText(); }
        catch { return !editing; }   // 클립보드를 못 읽으면 고치는 중인 칸에는 그대로 맡긴다
        var lines = Doc.TextLines(text);   // 글자로 붙여 넣기와 같은 나누기
        if (editing)
        {
            if (lines.Count <= 1) return false;   // 한 줄은 칸 안의 붙여 넣기에 맡긴다
            // CancelEdit drops whatever was typed, so a multi-line paste replaces names rather
            // than inserting into the open cell.
            CancelEdit();      // 칸 안 붙여 넣기는 글자를 섞지만, 이쪽은 바꿔 넣는다
            EndEdit();         // 남은 틀 표시도 걷는다
        }
        if (lines.Count > 0) PasteLines(lines);
        return true;
    }

    private void PasteLines(List<string> lines)
    {
        var sel = SelectedRowIndexes();
        var edits = new List<(Entry, string)>();
        int row, used;
        // A single line pasted over several selected rows goes into each of them. Here row and
        // used only feed the hint, since the range selection needs more than one line.
        if (lines.Count == 1 && sel.Count > 1)
        {
            edits.AddRange(sel.Select(i => (At(i)!, lines[0])));   // 한 값을 줄마다 넣는다
            row = 0; used = 1;
        }
        else
        {
            var cell = CurrentCell;
            row = cell is not null ? cell.RowIndex : sel.Count > 0 ? sel[0] : 0;
            used = 0;
            // Filling stops at the last row. Empty lines leave their row unchanged but still count
            // as used. For example, 5 lines pasted from row 8 of 10 rows fill rows 8 and 9, with
            // used = 2.
            for (int i = 0; i < lines.Count && row + i < RowCount; i++, used++)
                if (lines[i].Length > 0) edits.Add((At(row + i)!, lines[i]));
        }
        Doc!.SetEdits(edits);
        if (lines.Count > 1) SelectRows(Enumerable.Range(row, used));
        Hint?.Invoke(FillText("붙여 넣음", used, lines.Count, 0));
    }

    /// <summary>이름·배치 파일에서 불러온 값으로 바꾼다 (넣은 줄 안내에 넘어간 줄·그대로인 줄이 붙는다)</summary>
    public void ImportLines(List<string> lines)
    {
        if (IsCurrentCellInEditMode) CancelEdit();
        int used = Doc!.ImportLines(lines);
        if (RowCount > 0) { CurrentCell = this[ColNew, 0]; FirstDisplayedScrollingRowIndex = 0; }
        // Rows past the imported lines are reported as left unchanged. For example, 120 rows with
        // 100 used gives 20.
        Hint?.Invoke(FillText("가져옴", used, lines.Count, RowCount - used));
    }

    /// <summary>안내줄: “…N줄 붙여 넣음 · 남은 …줄은 …”</summary>
    public static string FillText(string verb, int used, int total, int restRows)
    {
        // With used 1200, total 1500 and restRows 0, this gives "1,200줄 가져옴 · 남은 300줄은 목록이 끝나 넣지
        // 않음". The separators follow the current culture.
        string s = $"{used:N0}줄 {verb}";
        if (total > used) s += $" · 남은 {total - used:N0}줄은 목록이 끝나 넣지 않음";
        if (restRows > 0) s += $" · 아래 {restRows:N0}줄은 그대로";
        return s;
    }
}
