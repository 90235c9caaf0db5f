/*
 * Two panels: one paints a dark diagonal gradient with two faint circles anchored to its corners,
 * and the other can take keyboard focus.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenvaRa.Native;

internal sealed class GradientPage : Panel
{
    public GradientPage()
    {
        DoubleBuffered = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var rect = ClientRectangle;
        // LinearGradientBrush rejects an empty rectangle, which a minimized or collapsed panel
        // produces.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
            rect,
            Color.FromArgb(10, 25, 42),
            Color.FromArgb(20, 47, 73),
            32f);

        e.Graphics.FillRectangle(brush, rect);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        using var accent = new SolidBrush(Color.FromArgb(24, 61, 151, 255));
        // Offsets follow the client size, so the circles stay clipped at the top-right and
        // bottom-left corners.
        e.Graphics.FillEllipse(accent, rect.Width - 400, -220, 610, 610);
        using var lower = new SolidBrush(Color.FromArgb(15, 88, 173, 235));
        e.Graphics.FillEllipse(lower, -290, rect.Height - 360, 580, 580);
    }
}

internal sealed class PlayerVideoSurface : Panel
{
    public PlayerVideoSurface()
    {
        // Panels are not selectable by default.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
    }
}
