using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelfUnzip
{
    /// <summary>
    /// A flat button of one colour with white text, sized to its text.
    /// </summary>
    public class RectangleButton : Button
    {
        public RectangleButton(string text, Color color, Font font, EventHandler click)
        {
            Text = text;
            Font = font;
            BackColor = color;
            ForeColor = Color.White;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = color;
            AutoSize = true;
            Padding = new Padding(8, 2, 8, 2);
            Click += click;
        }
    }
}
