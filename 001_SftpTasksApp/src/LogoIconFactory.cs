using System.Drawing.Drawing2D;

namespace SftpTasks.App;

/// <summary>
/// Zeichnet das Programmsymbol: ein blaues abgerundetes Quadrat mit einem Pfeil nach oben.
/// </summary>
internal static class LogoIconFactory
{
    public static Icon CreateIcon(int size)
    {
        using var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            float s = size, r = s / 4;
            using var square = new GraphicsPath();
            square.AddArc(0, 0, r, r, 180, 90); square.AddArc(s - r - 1, 0, r, r, 270, 90);
            square.AddArc(s - r - 1, s - r - 1, r, r, 0, 90); square.AddArc(0, s - r - 1, r, r, 90, 90);
            square.CloseFigure();
            using var blue = new SolidBrush(Color.FromArgb(0, 102, 180));
            g.FillPath(blue, square);
            PointF P(float x, float y) => new(x * s, y * s);
            g.FillPolygon(Brushes.White, [P(.5f, .14f), P(.82f, .48f), P(.62f, .48f), P(.62f, .86f), P(.38f, .86f), P(.38f, .48f), P(.18f, .48f)]);
        }
        // The clone holds its own copy of the image, so it outlives the bitmap disposed here.
        using var icon = Icon.FromHandle(bitmap.GetHicon());
        return (Icon)icon.Clone();
    }
}
