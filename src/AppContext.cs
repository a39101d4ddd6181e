/*
 * Runs the app from the tray with no main window. It loads the saved settings, shows the
 * full-screen watermark overlay, and adds a tray icon whose menu or double-click opens the
 * settings dialog or quits. The dialog saves the settings to disk and passes them to the overlay
 * through a callback, so changes appear at once. Exit hides the icon, closes the overlay and ends
 * the message loop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MoonshineWatermark
{
    /// <summary>托盘应用入口：双击/菜单「设置」打开对话框，「退出」关闭透明层与托盘。</summary>
    public class AppContext : ApplicationContext
    {
        private readonly NotifyIcon _tray;
        private readonly OverlayForm _overlay;
        private WmConfig _cfg;
        private SettingsForm _settings;

        public AppContext()
        {
            _cfg = WmConfig.Load();
            _overlay = new OverlayForm(_cfg);
            _overlay.Show(); // Magenta 穿透、无激活

            _tray = new NotifyIcon();
            _tray.Text = "Moonshine 水印";
            _tray.Icon = CreateTrayIcon();
            _tray.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem miSettings = new ToolStripMenuItem("设置…");
            ToolStripMenuItem miExit = new ToolStripMenuItem("退出");
            miSettings.Click += delegate { OpenSettings(); };
            miExit.Click += delegate { ExitApp(); };
            menu.Items.Add(miSettings);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miExit);
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { OpenSettings(); };
        }

        private void OpenSettings()
        {
            // Only one dialog exists at a time: a live one is brought to the front instead of
            // opening a second.
            if (_settings != null && !_settings.IsDisposed) { _settings.Activate(); return; }
            // Settings are read again from disk each time. Saving calls back into the overlay with
            // the edited object.
            _settings = new SettingsForm(WmConfig.Load(), cfg => _overlay.Apply(cfg));
            _settings.Show(); // 非模态
        }

        private void ExitApp()
        {
            // The icon is hidden before the loop ends so it is removed from the tray.
            _tray.Visible = false;
            _overlay.Close();
            ExitThread();
        }

        /// <summary>
        /// Draws a 32×32 icon at run time, a dark red square with a white W, and wraps its handle
        /// as an Icon.
        /// </summary>
        private static Icon CreateTrayIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    using (SolidBrush back = new SolidBrush(Color.FromArgb(137, 11, 11)))
                        g.FillRectangle(back, 2, 2, 28, 28);
                    using (Font f = new Font("Arial", 16, FontStyle.Bold))
                    using (SolidBrush t = new SolidBrush(Color.White))
                        g.DrawString("W", f, t, 6, 4);
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
        }
    }
}
