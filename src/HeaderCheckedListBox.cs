using System;
using System.Drawing;
using System.Windows.Forms;

namespace fenvaTia
{
    /// <summary>
    /// A CheckedListBox whose header rows, picked by IsHeaderText, are drawn as bold titles with
    /// no check box. Other rows are drawn by the base class.
    /// </summary>
    public class HeaderCheckedListBox : CheckedListBox
    {
        public Func<string, bool> IsHeaderText { get; set; }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            string text = e.Index >= 0 && e.Index < Items.Count ? Items[e.Index]?.ToString() ?? "" : "";
            if (IsHeaderText == null || !IsHeaderText(text))
            {
                base.OnDrawItem(e);
                return;
            }

            using (Brush background = new SolidBrush(BackColor))
            using (Font headerFont = new Font(Font, FontStyle.Bold))
            {
                e.Graphics.FillRectangle(background, e.Bounds);
                TextRenderer.DrawText(e.Graphics, text, headerFont, e.Bounds, ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
