using System;
using System.Drawing;
using System.Windows.Forms;

namespace Shared
{
    /// <summary>
    /// A flat button drawn as coloured text only; it sizes itself to its text. It lives in the
    /// client beside the files that import namespace Shared: a namespace Shared in
    /// VALRARIXShared.dll would hide the class VALRARIX.Shared from programs outside namespace
    /// VALRARIX (020, 024, 030).
    /// </summary>
    public class TextButton : Label
    {
        public TextButton(string text, Color color, Font font, EventHandler click)
        {
            AutoSize = true;
            Text = text;
            ForeColor = color;
            Font = font;
            Cursor = Cursors.Hand;
            if (click != null)
                Click += click;
        }
    }
}
