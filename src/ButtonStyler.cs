using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>Gives every text button of a window one consistent look.</summary>
    public static class ButtonStyler
    {
        public static void ApplyToTextButtons(Control root)
        {
            foreach (Control c in root.Controls)
            {
                Button b = c as Button;
                if (b != null && b.Image == null)
                {
                    b.FlatStyle = FlatStyle.Standard;
                    b.BackColor = SystemColors.Control;      // the theme's face where there is one, a light face elsewhere
                    b.ForeColor = SystemColors.ControlText;
                    b.UseVisualStyleBackColor = true;
                    b.Cursor = Cursors.Hand;
                }
                if (c.HasChildren) ApplyToTextButtons(c);
            }
        }
    }
}
