/*
 * A panel with rounded corners and a one-pixel border, used for the header, the metric cards and
 * their icon boxes. A CornerRadius of 0 keeps square corners; a transparent BorderColor draws no
 * border.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RemotePrint.Server;

internal sealed class RoundedPanel : Panel
{
    private int _cornerRadius = 10;
    private Color _borderColor = Color.FromArgb(226, 232, 240);

    public RoundedPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public int CornerRadius
    {
        get => _cornerRadius;
        set { _cornerRadius = Math.Max(0, value); UpdateRegion(); Invalidate(); }
    }

    public Color BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; Invalidate(); }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateRegion();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_borderColor == Color.Transparent || Width < 2 || Height < 2) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedButton.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), _cornerRadius);
        using var pen = new Pen(_borderColor);
        e.Graphics.DrawPath(pen, path);
    }

    private void UpdateRegion()
    {
        if (Width <= 0 || Height <= 0) return;
        if (_cornerRadius == 0)
        {
            Region = null;
            return;
        }
        using var path = RoundedButton.CreateRoundedPath(new Rectangle(0, 0, Width, Height), _cornerRadius);
        Region = new Region(path);
    }
}
