using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace RssCafe;

/// <summary>A small button-like square that shows one colour; clicking it (or Space/Enter when focused) raises Click.</summary>
internal sealed class ColorSwatch : Control
{
    private Color _color = Color.Black;

    public ColorSwatch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Cursor = Cursors.Hand;
        Size = new Size(48, 24);
        TabStop = true;
    }

    /// <summary>The colour shown; a translucent colour is drawn over a checkerboard.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Color
    {
        get => _color;
        set { if (_color != value) { _color = value; Invalidate(); } }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? SystemColors.Control);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        var inner = Rectangle.Inflate(r, -2, -2);
        if (_color.A < 255)
        {
            using var checker = new HatchBrush(HatchStyle.LargeCheckerBoard, Color.Silver, Color.White);
            g.FillRectangle(checker, inner);
        }
        // Disabled swatches keep their colour but are washed out, so the value stays readable.
        var fill = Enabled ? _color : Color.FromArgb(_color.A / 3, _color);
        using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, inner);
        using (var pen = new Pen(Enabled ? SystemColors.ControlDarkDark : SystemColors.ControlDark)) g.DrawRectangle(pen, r);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -1, -1));
    }

    // Enter would otherwise go to the form's accept button before this control sees it.
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Space or Keys.Enter) { e.Handled = true; OnClick(EventArgs.Empty); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CanFocus) Focus();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
