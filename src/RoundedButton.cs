/*
 * A flat button drawn as a rounded rectangle in one of the three styles of the dashboard: primary
 * (blue), secondary (white with a light blue border) and danger (light red). CreateRoundedPath is
 * shared with the grid badges that MainForm draws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RemotePrint.Server;

internal sealed class RoundedButton : Button
{
    private int _cornerRadius = 8;
    private Color _borderColor = Color.Transparent;

    public RoundedButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        ApplyPrimaryStyle();
    }

    public int CornerRadius
    {
        get => _cornerRadius;
        set { _cornerRadius = Math.Max(0, value); Invalidate(); }
    }

    public void ApplyPrimaryStyle() => ApplyStyle(Color.FromArgb(37, 99, 235), Color.White, Color.Transparent);

    public void ApplySecondaryStyle() => ApplyStyle(Color.White, Color.FromArgb(37, 99, 235), Color.FromArgb(191, 219, 254));

    public void ApplyDangerStyle() => ApplyStyle(Color.FromArgb(254, 226, 226), Color.FromArgb(185, 28, 28), Color.FromArgb(252, 165, 165));

    /// <summary>
    /// A rectangle with quarter-circle corners of the given radius; a radius of 0 gives square
    /// corners, and the radius is capped at half the shorter side.
    /// </summary>
    public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners take the colour of the first opaque container; a transparent one would paint black.
        var parent = Parent;
        while (parent is not null && parent.BackColor.A < 255) parent = parent.Parent;
        e.Graphics.Clear(parent?.BackColor ?? SystemColors.Control);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        var fill = Enabled ? BackColor : Color.FromArgb(226, 232, 240);
        var text = Enabled ? ForeColor : Color.FromArgb(148, 163, 184);
        using (var path = CreateRoundedPath(bounds, _cornerRadius))
        using (var brush = new SolidBrush(fill))
        {
            e.Graphics.FillPath(brush, path);
            if (_borderColor != Color.Transparent)
            {
                using var pen = new Pen(_borderColor);
                e.Graphics.DrawPath(pen, path);
            }
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    private void ApplyStyle(Color back, Color fore, Color border)
    {
        BackColor = back;
        ForeColor = fore;
        _borderColor = border;
        FlatAppearance.MouseOverBackColor = back;
        FlatAppearance.MouseDownBackColor = back;
        Invalidate();
    }
}
