/*
 * Shows a borderless, always-on-top panel in the middle of one screen, with a large number and the
 * screen's name, size and main-screen flag. The panel closes itself three seconds after it
 * appears, or on a click. ShowAll opens one panel per screen, numbered from 1 in Screen.AllScreens
 * order. It shows them non-modally, so they all appear at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// Flashes a number in the middle of a screen so you can tell which window is on which monitor.
    /// </summary>
    public class FormScreenNumber : Form
    {
        public FormScreenNumber(int number, Screen sc)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(40, 100, 200);
            Rectangle b = sc.Bounds;
            // Capped at a third of the screen: on 1920 x 1080, min(420, 640) = 420 wide and
            // min(320, 360) = 320 high.
            Size = new Size(Math.Min(420, b.Width / 3), Math.Min(320, b.Height / 3));
            // Centred within the screen bounds: 1920 x 1080 gives Left + 750, Top + 380.
            Location = new Point(b.Left + (b.Width - Width) / 2, b.Top + (b.Height - Height) / 2);

            Label big = new Label();
            big.Text = number.ToString();
            big.Dock = DockStyle.Fill;
            big.ForeColor = Color.White;
            big.TextAlign = ContentAlignment.MiddleCenter;
            // Pixel size is 42% of the form height: 320 px gives a 134.4 px digit.
            big.Font = new Font("Segoe UI", Height * 0.42f, FontStyle.Bold, GraphicsUnit.Pixel);
            Label sub = new Label();
            // Strips the "\\.\" prefix from the device name.
            sub.Text = sc.DeviceName.Replace("\\\\.\\", "") + "   " + b.Width + " x " + b.Height + (sc.Primary ? "   (main)" : "");
            sub.Dock = DockStyle.Bottom;
            sub.Height = 34;
            sub.ForeColor = Color.White;
            sub.TextAlign = ContentAlignment.MiddleCenter;
            sub.Font = new Font("Segoe UI", 11f);
            Controls.Add(big);
            Controls.Add(sub);

            Timer close = new Timer { Interval = 3000 };
            // Stopping before Close keeps the timer from ticking again.
            close.Tick += (s, e) => { close.Stop(); Close(); };
            Shown += (s, e) => close.Start();
            Click += (s, e) => Close();
            big.Click += (s, e) => Close();
        }

        public static void ShowAll(IWin32Window owner)
        {
            Screen[] screens = Screen.AllScreens;
            // Show (not ShowDialog) so all panels appear together, each owned by the caller's
            // window.
            for (int i = 0; i < screens.Length; i++) new FormScreenNumber(i + 1, screens[i]).Show(owner);
        }
    }
}
