/*
 * Shows a dialog of twelve vertical faders, one for each function named "ext1" to "ext12". Moving
 * a fader stores its value in a static array and updates the number under it. If the link's output
 * is open, the value is also passed to SendFunction, and any non-null result appears in the status
 * line. The CC labels are read from the link's map when the form is built and again each time it
 * is activated. SetBusy switches the faders off and on while presets are being read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    // External Controllers 1-12 as faders. Each fader sends its External Controller's
    // CC with the fader's value.
    public class FormExtControllers : Form
    {
        private readonly AxeFxLink link;
        /// <summary>
        /// Kept so SetBusy can enable or disable every fader together.
        /// </summary>
        private readonly TrackBar[] bars = new TrackBar[12];
        private readonly Label[] values = new Label[12];
        private readonly Label[] ccLabels = new Label[12];
        private readonly Label labelStatus = new Label();
        // Persisted between opens.
        private static readonly int[] lastValues = new int[12];

        public FormExtControllers(AxeFxLink link)
        {
            this.link = link;
            Ui.DialogDefaults(this, "External Controllers 1-12", 872, 392, false);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;

            Ui.Label(this, "Each fader sends its External Controller's CC. It acts on parameters "
                + "that have a modifier with EXTRN 1-12 as the source (e.g. a wah's CONTROL).",
                12, 10, null, Color.FromArgb(80, 86, 98));

            for (int i = 0; i < 12; i++)
            {
                // The handlers below capture this copy. Capturing the loop variable i would leave
                // every handler reading its final value, 12.
                int idx = i;
                // Columns sit 70 pixels apart, so fader 0 starts at x=14 and fader 11 at x=784.
                int x = 14 + i * 70;
                Ui.Label(this, "Ext " + (i + 1), x + 10, 36, Ui.Bold);
                ccLabels[i] = Ui.Label(this, "", x + 6, 52, null, Color.Gray);

                TrackBar bar = new TrackBar
                {
                    Orientation = Orientation.Vertical,
                    Minimum = 0, Maximum = 127,
                    TickFrequency = 16, SmallChange = 1, LargeChange = 8,
                    Location = new Point(x + 8, 70),
                    Size = new Size(45, 230),
                    TickStyle = TickStyle.Both,
                    Value = lastValues[i]
                };
                bar.ValueChanged += (s, e) =>
                {
                    // This runs for dragging and for the 0/127 buttons alike, because those
                    // buttons just set Value. values[idx] is filled in below, before any change
                    // can fire this handler.
                    lastValues[idx] = bar.Value;
                    values[idx].Text = bar.Value.ToString();
                    if (link.IsOutputOpen)
                    {
                        // For example, idx 2 sends function "ext3".
                        string r = link.SendFunction("ext" + (idx + 1), bar.Value);
                        // A null result leaves the previous status text in place.
                        if (r != null) labelStatus.Text = r;
                    }
                    else labelStatus.Text = "No MIDI Out device is open (main window).";
                };
                Controls.Add(bar);
                bars[i] = bar;

                values[i] = Ui.Label(this, bar.Value.ToString(), x + 20, 304, Ui.Bold);
                Button zero = Ui.Button(this, "0", x + 4, 324, 26, (s, e) => bar.Value = 0, 22);
                Button max = Ui.Button(this, "127", x + 30, 324, 32, (s, e) => bar.Value = 127, 22);
                zero.Font = max.Font = new Font("Microsoft Sans Serif", 7f);
            }

            labelStatus.Location = new Point(12, 356);
            labelStatus.Size = new Size(700, 30);
            labelStatus.ForeColor = Ui.Message;
            Controls.Add(labelStatus);
            Button close = Ui.Button(this, "Close", 740, 356, 120, (s, e) => Close(), 24);
            CancelButton = close;
            ButtonStyler.ApplyToTextButtons(this);

            // Re-reading on Activated brings the labels up to date with any map changes made
            // elsewhere while this window was inactive.
            Activated += (s, e) => ShowCcNumbers();
            ShowCcNumbers();
        }

        void ShowCcNumbers()
        {
            for (int i = 0; i < 12; i++)
            {
                int cc = link.Map.Get("ext" + (i + 1));
                // A negative number from Get is shown as "no CC".
                ccLabels[i].Text = cc >= 0 ? "CC " + cc : "no CC";
            }
        }

        // While presets are being read, the faders are disabled.
        public void SetBusy(bool busy)
        {
            foreach (TrackBar b in bars) b.Enabled = !busy;
            // Leaving busy mode clears the status text, which also removes any earlier send
            // result.
            labelStatus.Text = busy ? "Paused while presets are being read." : "";
        }
    }
}
