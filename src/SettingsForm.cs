/*
 * A non-modal dialog that edits one settings object. It fills its controls from that object and
 * lets the user change text, font, colour, opacity, spacing and angle. On save it writes the
 * values back, stores them and hands the object to the callback, then closes. The multi-line text
 * box previews the chosen font, size and colour as they change. Controls are stacked top to bottom
 * by advancing a running y offset, and Enter inside the text box inserts a line break instead of
 * pressing the save button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MoonshineWatermark
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// OnOk changes, saves and passes on this same instance. Cancel only closes, leaving the
        /// instance and the overlay as they were.
        /// </summary>
        private readonly WmConfig _edit;
        private Action<WmConfig> _onSave;
        private TextBox _txtText;
        private ComboBox _cboFont;
        private NumericUpDown _numSize, _numR, _numG, _numB, _numOpacity, _numH, _numV, _numAngle;
        private Panel _pnlColor; // 字色预览

        public SettingsForm(WmConfig cfg, Action<WmConfig> onSave)
        {
            _edit = cfg;
            _onSave = onSave;
            Text = "水印设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 420; Height = 520;
            Font = new Font("Microsoft YaHei", 9);

            int y = 12;

            AddLabel("文字内容（可多行）", ref y);
            _txtText = new TextBox { Multiline = true, AcceptsReturn = true, Height = 56, Left = 110, Width = 280, Top = y };
            _txtText.Text = cfg.Text;
            _txtText.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter is handled by hand: the key press is dropped, a \n is inserted at the
                // caret, and the caret moves past it. Lines and Escape both accept a bare \n.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; int pos = _txtText.SelectionStart; _txtText.Text = _txtText.Text.Insert(pos, "\n"); _txtText.SelectionStart = pos + 1; }
            };
            Controls.Add(_txtText);
            y += 66;

            AddLabel("字体", ref y);
            _cboFont = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 110, Width = 180, Top = y };
            foreach (FontFamily ff in new System.Drawing.Text.InstalledFontCollection().Families) _cboFont.Items.Add(ff.Name);
            // If the saved family is not installed, the selection stays at −1 and the first listed
            // family is used instead.
            _cboFont.SelectedItem = cfg.FontName;
            if (_cboFont.SelectedIndex < 0) _cboFont.SelectedIndex = 0;
            Controls.Add(_cboFont);
            Controls.Add(new Label { Text = "字号", Left = 300, Top = y + 3, Width = 40 });
            _numSize = Num(350, y, 6, 72, (decimal)cfg.FontSize, 1);
            _cboFont.SelectedIndexChanged += delegate { UpdateTextPreview(); };
            _numSize.ValueChanged += delegate { UpdateTextPreview(); };
            y += 30;

            AddLabel("字色 RGB", ref y);
            _numR = Num(110, y, 0, 255, cfg.R, 0);
            _numG = Num(160, y, 0, 255, cfg.G, 0);
            _numB = Num(210, y, 0, 255, cfg.B, 0);
            _pnlColor = new Panel { Left = 270, Width = 50, Height = 22, Top = y, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_pnlColor);
            // This is called only after the font controls exist, because it also refreshes the
            // text preview. The handlers are wired after the initial values are set, so setting
            // those values fires nothing.
            UpdateColorPreview();
            _numR.ValueChanged += delegate { UpdateColorPreview(); };
            _numG.ValueChanged += delegate { UpdateColorPreview(); };
            _numB.ValueChanged += delegate { UpdateColorPreview(); };
            y += 30;

            AddLabel("不透明度 (%)", ref y);
            _numOpacity = Num(110, y, 0, 100, (decimal)cfg.OpacityPct, 2);
            Controls.Add(new Label { Text = "默认 0.80", Left = 200, Top = y + 3, ForeColor = Color.Gray });
            y += 30;

            AddLabel("横向间距 px", ref y);
            _numH = Num(110, y, 20, 2000, cfg.HSpacing, 0);
            y += 28;

            AddLabel("纵向间距 px", ref y);
            _numV = Num(110, y, 20, 2000, cfg.VSpacing, 0);
            y += 28;

            AddLabel("倾斜角度 (°)", ref y);
            _numAngle = Num(110, y, -90, 90, (decimal)cfg.Angle, 1);
            y += 36;

            Button btnOk = new Button { Text = "保存并应用", Left = 180, Width = 100, Top = y };
            Button btnCancel = new Button { Text = "取消", Left = 290, Width = 100, Top = y };
            btnOk.Click += OnOk;
            btnCancel.Click += delegate { Close(); };
            Controls.Add(btnOk); Controls.Add(btnCancel);
            AcceptButton = btnOk; CancelButton = btnCancel;
            UpdateTextPreview();
        }

        private void AddLabel(string text, ref int y)
        {
            // Adds a left-column label 3 px below y and advances y by 26, so the caller places the
            // following control at the new y.
            Controls.Add(new Label { Text = text, Left = 12, Width = 92, Top = y + 3 });
            y += 26;
        }

        private NumericUpDown Num(int left, int top, int min, int max, decimal val, int dec)
        {
            // The value is clamped into [min, max] first, because NumericUpDown rejects an
            // out-of-range Value. For example, an opacity of 0.8 with two decimals shows as 0.80.
            NumericUpDown n = new NumericUpDown { Left = left, Top = top, Width = 44, Minimum = min, Maximum = max, DecimalPlaces = dec, Value = Math.Min(max, Math.Max(min, val)) };
            Controls.Add(n);
            return n;
        }

        private void UpdateColorPreview()
        {
            _pnlColor.BackColor = Color.FromArgb((int)_numR.Value, (int)_numG.Value, (int)_numB.Value);
            UpdateTextPreview();
        }

        /// <summary>多行文本框采用与水印相同的字体 + 字色实时预览。</summary>
        private void UpdateTextPreview()
        {
            string font = _cboFont.SelectedItem != null ? _cboFont.SelectedItem.ToString() : "Microsoft YaHei";
            // Size is in pixels, as in the overlay's font, so the preview matches the size of the
            // drawn text.
            float size = (float)_numSize.Value;
            // Any failure to build the chosen font falls back to the default family at the same
            // size. The previous preview font is then disposed, but not the dialog's own font,
            // which the text box shows until the first preview.
            Font old = _txtText.Font;
            try { _txtText.Font = new Font(font, size, FontStyle.Regular, GraphicsUnit.Pixel); }
            catch { _txtText.Font = new Font("Microsoft YaHei", size, FontStyle.Regular, GraphicsUnit.Pixel); }
            if (old != Font) old.Dispose();
            // The colour is shown opaque; opacity and angle are not part of the preview.
            _txtText.ForeColor = Color.FromArgb((int)_numR.Value, (int)_numG.Value, (int)_numB.Value);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // 文本框获得焦点时，回车交给文本框的 KeyDown 换行，不触发 AcceptButton
            if ((keyData & Keys.KeyCode) == Keys.Return && ActiveControl == _txtText) return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Values come from the controls within the ranges those controls enforce. They are
            // saved before the callback so the file and the overlay agree.
            _edit.Text = _txtText.Text;
            _edit.FontName = _cboFont.SelectedItem != null ? _cboFont.SelectedItem.ToString() : "Microsoft YaHei";
            _edit.FontSize = (float)_numSize.Value;
            _edit.R = (int)_numR.Value; _edit.G = (int)_numG.Value; _edit.B = (int)_numB.Value;
            _edit.OpacityPct = (double)_numOpacity.Value;
            _edit.HSpacing = (int)_numH.Value;
            _edit.VSpacing = (int)_numV.Value;
            _edit.Angle = (double)_numAngle.Value;
            _edit.Save();
            _onSave(_edit);
            Close();
        }
    }
}
