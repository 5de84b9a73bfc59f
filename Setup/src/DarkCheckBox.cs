using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The wizard's check box: its text in ForeColor and a box that shows on the dark background,
/// filled with the wizard's field colour.
/// </summary>
class DarkCheckBox : CheckBox
{
    public DarkCheckBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        OnPaintBackground(e);
        var g = e.Graphics;
        // The box is as tall as a capital letter and centred on the first line of text.
        int box = Font.Height * 3 / 4, top = (Font.Height - box) / 2 + 1;
        var r = new Rectangle(1, top, box, box);
        using (var fill = new SolidBrush(Wizard.Field)) g.FillRectangle(fill, r);
        using (var pen = new Pen(Checked ? Wizard.Accent : Color.FromArgb(70, 90, 115))) g.DrawRectangle(pen, r);
        if (Checked)
            using (var pen = new Pen(Wizard.Accent2, 2))
                g.DrawLines(pen, new[] { new Point(r.X + 3, r.Y + box / 2), new Point(r.X + box / 2 - 1, r.Bottom - 3), new Point(r.Right - 3, r.Y + 3) });
        TextRenderer.DrawText(g, Text, Font, new Rectangle(box + 6, 0, Width - box - 6, Height), Enabled ? ForeColor : Color.Gray,
                              TextFormatFlags.WordBreak | TextFormatFlags.Left | TextFormatFlags.Top);
    }
}
