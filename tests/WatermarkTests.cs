/*
 * Drives the watermark tray application through xUnit tests: it builds AppContext, reads private
 * fields by reflection, clicks tray menu items and dialog buttons, and then checks the INI file,
 * the overlay's bounds and its painted pixels. The constructor and Dispose both delete
 * WmConfig.ConfigPath, so every test starts and ends without a config file. Parallelization is
 * turned off for the assembly because the tests share that file path, Application.OpenForms and
 * the thread culture.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoonshineWatermark.Tests
{
    public class WatermarkTests : IDisposable
    {
        /// <summary>
        /// Set only by tests that want Dispose to exit the app for them; a test that exits the app
        /// itself keeps its AppContext in a local instead.
        /// </summary>
        private AppContext _app;

        public WatermarkTests() { File.Delete(WmConfig.ConfigPath); }

        public void Dispose()
        {
            // Exit goes through the tray menu so the app tears down its own overlay and tray; any
            // dialogs still open are closed afterwards, with ToArray taken first because closing a
            // form changes OpenForms.
            if (_app != null) MenuItem(_app, "退出").PerformClick();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
            File.Delete(WmConfig.ConfigPath);
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelled name makes GetField return null, so
        /// the test fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static ToolStripItem MenuItem(AppContext app, string text)
        {
            // Single fails the test unless exactly one tray menu item has this text.
            return Field<NotifyIcon>(app, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        private static SettingsForm OpenSettings(AppContext app)
        {
            MenuItem(app, "设置…").PerformClick();
            // Single also asserts that the click opened exactly one settings dialog.
            return Application.OpenForms.OfType<SettingsForm>().Single();
        }

        private static Button DialogButton(Form dialog, string text)
        {
            return dialog.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>
        /// Renders the overlay into a bitmap and scans every pixel for an exact ARGB match, full
        /// alpha included, so pixels blended with the background do not count.
        /// </summary>
        private static bool Draws(Form overlay, Color c)
        {
            using (Bitmap bmp = new Bitmap(overlay.Width, overlay.Height))
            {
                overlay.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                        if (bmp.GetPixel(x, y).ToArgb() == c.ToArgb()) return true;
            }
            return false;
        }

        /// <summary>Routes a Return key press as the message loop does.</summary>
        private static void PressEnter(Control c)
        {
            // Builds a WM_KEYDOWN for Return and first offers it to PreProcessMessage, where the
            // form can treat it as a dialog key; only if that declines is it sent to the control's
            // own WndProc.
            Message m = Message.Create(c.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Return, IntPtr.Zero);
            if (!c.PreProcessMessage(ref m))
                typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { m });
        }

        [Fact]
        public void StartLoadsIniShowsOverlayAndTrayMenu()
        {
            // The file sets only Angle, so HSpacing still being 320 shows that missing keys keep
            // their defaults.
            File.WriteAllText(WmConfig.ConfigPath, "Angle=30\n");
            _app = new AppContext();
            WmConfig cfg = Field<WmConfig>(_app, "_cfg");
            Assert.Equal(30, cfg.Angle);
            Assert.Equal(320, cfg.HSpacing);
            OverlayForm overlay = Field<OverlayForm>(_app, "_overlay");
            Assert.True(overlay.Visible);
            Assert.Equal(SystemInformation.VirtualScreen, overlay.Bounds);
            ToolStripItemCollection items = Field<NotifyIcon>(_app, "_tray").ContextMenuStrip.Items;
            // The separator's Text is the empty string between the two real items.
            Assert.Equal(new[] { "设置…", "", "退出" }, items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.IsType<ToolStripSeparator>(items[1]);
        }

        [Fact]
        public void OverlayPaintsConfiguredColourAndAppliesANewOne()
        {
            using (OverlayForm overlay = new OverlayForm(new WmConfig { Text = "WW\nWW", FontSize = 40, R = 0, G = 0, B = 255 }))
            {
                overlay.Size = new Size(400, 300);
                Assert.True(Draws(overlay, Color.Blue));
                // Blue must disappear after Apply, which shows the overlay repaints with the new
                // colour instead of adding to the old drawing.
                overlay.Apply(new WmConfig { Text = "WW\nWW", FontSize = 40, R = 0, G = 255, B = 0 });
                Assert.True(Draws(overlay, Color.Lime));
                Assert.False(Draws(overlay, Color.Blue));
            }
        }

        [Fact]
        public void SettingsOpensOneDialogLoadedFromTheFile()
        {
            _app = new AppContext();
            // The file is written after the app starts, so the expected text proves that the
            // dialog reloads the file each time it opens.
            File.WriteAllText(WmConfig.ConfigPath, "Text=from file\n");
            SettingsForm dialog = OpenSettings(_app);
            Assert.Equal("from file", Field<TextBox>(dialog, "_txtText").Text);
            // A second click while the dialog is open must not create another one.
            MenuItem(_app, "设置…").PerformClick();
            Assert.Single(Application.OpenForms.OfType<SettingsForm>());
        }

        [Fact]
        public void SaveWritesIniAppliesToOverlayAndClosesWhileCancelChangesNothing()
        {
            _app = new AppContext();
            OverlayForm overlay = Field<OverlayForm>(_app, "_overlay");
            SettingsForm dialog = OpenSettings(_app);
            Field<TextBox>(dialog, "_txtText").Text = "Hello\nWorld";
            Field<NumericUpDown>(dialog, "_numSize").Value = 40;
            Field<NumericUpDown>(dialog, "_numR").Value = 0;
            Field<NumericUpDown>(dialog, "_numG").Value = 0;
            Field<NumericUpDown>(dialog, "_numB").Value = 255;
            Field<NumericUpDown>(dialog, "_numOpacity").Value = 50;
            Field<NumericUpDown>(dialog, "_numH").Value = 300;
            Field<NumericUpDown>(dialog, "_numV").Value = 200;
            Field<NumericUpDown>(dialog, "_numAngle").Value = 0;
            string font = (string)Field<ComboBox>(dialog, "_cboFont").SelectedItem;
            DialogButton(dialog, "保存并应用").PerformClick();

            // Keys are written in this fixed order, with the newline encoded as %0A; the font is
            // whatever the combo box had selected.
            Assert.Equal(new[] { "Text=Hello%0AWorld", "FontName=" + font, "FontSize=40", "R=0", "G=0", "B=255",
                "OpacityPct=50", "HSpacing=300", "VSpacing=200", "Angle=0" }, File.ReadAllLines(WmConfig.ConfigPath));
            Assert.True(dialog.IsDisposed);
            WmConfig applied = Field<WmConfig>(overlay, "_cfg");
            Assert.Equal(new[] { "Hello", "World" }, applied.Lines);
            Assert.True(Draws(overlay, Color.Blue));

            // With no file present, the later File.Exists check shows that Cancel writes nothing.
            File.Delete(WmConfig.ConfigPath);
            dialog = OpenSettings(_app);
            Field<TextBox>(dialog, "_txtText").Text = "changed";
            DialogButton(dialog, "取消").PerformClick();
            Assert.False(File.Exists(WmConfig.ConfigPath));
            // Same, not Equal: the overlay must still hold the very config object from the save.
            Assert.Same(applied, Field<WmConfig>(overlay, "_cfg"));
            Assert.Equal(new[] { "Hello", "World" }, applied.Lines);
        }

        [Fact]
        public void ExitClosesOverlayHidesTrayAndEndsTheLoop()
        {
            // Kept in a local rather than _app so that Dispose does not click exit a second time.
            AppContext app = new AppContext();
            bool ended = false;
            app.ThreadExit += delegate { ended = true; };
            MenuItem(app, "退出").PerformClick();
            Assert.True(Field<OverlayForm>(app, "_overlay").IsDisposed);
            Assert.False(Field<NotifyIcon>(app, "_tray").Visible);
            Assert.True(ended);
        }

        [Fact]
        public void DisplayChangeCoversTheVirtualScreenAgain()
        {
            _app = new AppContext();
            OverlayForm overlay = Field<OverlayForm>(_app, "_overlay");
            // The bounds are moved off the virtual screen first, so LayoutScreens, called by
            // reflection, is what restores them.
            overlay.Bounds = new Rectangle(10, 10, 100, 100);
            typeof(OverlayForm).GetMethod("LayoutScreens", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(overlay, null);
            Assert.Equal(SystemInformation.VirtualScreen, overlay.Bounds);
        }

        [Fact]
        public void EnterBreaksTheLineInTheTextBoxAndSavesElsewhere()
        {
            bool saved = false;
            SettingsForm dialog = new SettingsForm(new WmConfig { Text = "Hello" }, c => saved = true);
            dialog.Show();
            TextBox box = Field<TextBox>(dialog, "_txtText");
            dialog.ActiveControl = box;
            // Caret after "Hello" (5 chars); Enter inserts "\n" there, giving "Hello\n" with the
            // caret at 6.
            box.SelectionStart = 5;
            PressEnter(box);
            Assert.Equal("Hello\n", box.Text);
            Assert.Equal(6, box.SelectionStart);
            Assert.False(saved || dialog.IsDisposed);

            // Inserting at the caret gives "Hello\nWorld"; then Enter on a non-text control must
            // save and close.
            box.SelectedText = "World";
            NumericUpDown size = Field<NumericUpDown>(dialog, "_numSize");
            dialog.ActiveControl = size;
            PressEnter(size);
            Assert.True(saved && dialog.IsDisposed);
            Assert.Contains("Text=Hello%0AWorld", File.ReadAllLines(WmConfig.ConfigPath));
        }

        [Fact]
        public void ConfigRoundTripsTextAndFloatsUnderACommaCulture()
        {
            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so the round trip only succeeds if Save
            // and Load format numbers independently of the culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The text contains '=' and a newline, so both must survive the key=value
                // encoding.
                new WmConfig { Text = "a=b\nc", FontSize = 12.5f, OpacityPct = 33.25, Angle = -7.5 }.Save();
                WmConfig c = WmConfig.Load();
                Assert.Equal(new[] { "a=b", "c" }, c.Lines);
                Assert.Equal(12.5f, c.FontSize);
                Assert.Equal(33.25, c.OpacityPct);
                Assert.Equal(-7.5, c.Angle);
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }

        [Fact]
        public void LoadClampsSkipsBadLinesAndKeepsDefaultsForBadNumbers()
        {
            // Traced: R 300→255, G -5→0, B "x" keeps 11, OpacityPct 150→100, HSpacing 5→20,
            // VSpacing 0→20, Angle -200→-90; "Text" (no '=') and "=Text=lost" (empty key) leave
            // Text at the user name, Colour is ignored, and FontSize "big" keeps 13.
            File.WriteAllLines(WmConfig.ConfigPath, new[] { "R=300", "G=-5", "B=x", "OpacityPct=150", "HSpacing=5",
                "VSpacing=0", "Angle=-200", "Text", "=Text=lost", "Colour=1", "FontSize=big" });
            WmConfig c = WmConfig.Load();
            Assert.Equal(new[] { 255, 0, 11, 20, 20 }, new[] { c.R, c.G, c.B, c.HSpacing, c.VSpacing });
            Assert.Equal(100, c.OpacityPct);
            Assert.Equal(-90, c.Angle);
            Assert.Equal(Environment.UserName, c.Text);
            Assert.Equal(13, c.FontSize);
        }

        [Fact]
        public void DialogPutsOutOfRangeValuesIntoItsControlsRanges()
        {
            // The dialog clamps each value into its control's range: FontSize 500→72, R 999→255,
            // OpacityPct -3→0, HSpacing 1→20, Angle 1000→90.
            using (SettingsForm dialog = new SettingsForm(new WmConfig { FontSize = 500, R = 999, OpacityPct = -3, HSpacing = 1, Angle = 1000 }, c => { }))
            {
                Assert.Equal(new decimal[] { 72, 255, 0, 20, 90 },
                    new[] { "_numSize", "_numR", "_numOpacity", "_numH", "_numAngle" }.Select(n => Field<NumericUpDown>(dialog, n).Value));
            }
        }
    }
}
