namespace PixelMark.SetupHost.ZalbefenSetupUi;

/// <summary>
/// Setup's button, which paints itself: primary filled with the accent colour and white text,
/// secondary white with a slate border and dark text, disabled greyed, with a focus cue.
/// </summary>
internal sealed class ZalbefenButton : Button
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);
    private static readonly Color Slate = Color.FromArgb(100, 116, 139);
    private readonly bool _primary;

    public ZalbefenButton(bool primary)
    {
        _primary = primary;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var back = !Enabled ? Color.Gainsboro : _primary ? Accent : Color.White;
        var fore = !Enabled ? Color.Gray : _primary ? Color.White : Color.FromArgb(15, 23, 42);
        e.Graphics.Clear(back);
        using (var border = new Pen(Enabled && _primary ? Accent : Slate))
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
    }
}
