/*
 * Paints the watermark text as a rotated, repeating grid on a borderless, topmost window that
 * spans every monitor. Magenta is the colour key, so unpainted pixels disappear. The extended
 * window styles let clicks pass through and keep the window from taking focus or showing in the
 * taskbar. The configured opacity is applied to the whole layer once its handle exists, and again
 * each time Apply receives new settings.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MoonshineWatermark
{
    /// <summary>全屏透明水印层（一层覆盖所有显示器）。粉红为穿透色，其余字素按设定 alpha 半透明。</summary>
    public class OverlayForm : Form
    {
        /// <summary>
        /// Win32 layered-window flags and extended window styles, used by CreateParams and
        /// SetLayeredWindowAttributes.
        /// </summary>
        const uint LWA_COLORKEY = 0x00000001;
        const uint LWA_ALPHA = 0x00000002;
        const int WS_EX_LAYERED = 0x00080000;
        const int WS_EX_TRANSPARENT = 0x00000020;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        private WmConfig _cfg;
        private bool _reshown;

        public OverlayForm(WmConfig cfg)
        {
            _cfg = cfg;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            Bounds = SystemInformation.VirtualScreen;

            // 显示器插拔 / 分辨率变化时重排范围
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += delegate { LayoutScreens(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        private void LayoutScreens()
        {
            Bounds = SystemInformation.VirtualScreen; // 多屏时覆盖所有显示器
            Refresh();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyLayerAlpha();
        }

        private void ApplyLayerAlpha()
        {
            // The percentage is clamped to 0–100 and mapped to a byte: 80 gives 0.8 × 255 = 204.
            // The magenta key is passed too, so the colour key and the alpha both stay in effect.
            double opacity = Math.Max(0, Math.Min(100, _cfg.OpacityPct)) / 100.0;
            byte alpha = (byte)Math.Round(opacity * 255.0);
            uint key = (uint)ColorTranslator.ToWin32(Color.Magenta);
            SetLayeredWindowAttributes(Handle, key, alpha, LWA_COLORKEY | LWA_ALPHA);
        }

        public void Apply(WmConfig cfg)
        {
            _cfg = cfg;
            // Handle is touched only once it exists; before that, OnHandleCreated sets the alpha.
            if (IsHandleCreated) ApplyLayerAlpha();
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            Color c = Color.FromArgb(255, _cfg.R, _cfg.G, _cfg.B);
            string[] lines = _cfg.Lines;

            using (Font f = new Font(_cfg.FontName, _cfg.FontSize, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush br = new SolidBrush(c))
            {
                // Each text line takes 1.15 times the font height, and a block of n lines is
                // centred on the cell's y. With 3 lines of 20 px, the block is 60 px and the first
                // line starts 30 px above y.
                float lineH = f.GetHeight(g) * 1.15f;
                float blockH = lineH * lines.Length;
                float cx = Width / 2f, cy = Height / 2f;
                // 范围需覆盖旋转后的对角：取最大对角线的一半 + 余量，确保 ±radius 范围内无遗漏
                float radius = (float)Math.Sqrt((double)Width * Width + (double)Height * Height) / 2f + 240;
                g.TranslateTransform(cx, cy);
                g.RotateTransform((float)_cfg.Angle);

                // Cells are placed in the rotated frame from −radius to +radius. On a 1920×1080
                // area the radius is about 1341, giving 9 columns at 320 px and 15 rows at 180 px.
                // The spacings must be positive or these loops never end; Load and the dialog keep
                // them at 20 or more.
                for (float y = -radius; y <= radius; y += _cfg.VSpacing)
                {
                    for (float x = -radius; x <= radius; x += _cfg.HSpacing)
                    {
                        for (int i = 0; i < lines.Length; i++)
                        {
                            g.DrawString(lines[i], f, br, x, y - blockH / 2f + i * lineH);
                        }
                    }
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            // Mono raises Shown again from the Show() below; the hide/show runs once.
            if (_reshown) return;
            _reshown = true;
            base.OnShown(e);
            Hide(); Show();
        }
    }
}
