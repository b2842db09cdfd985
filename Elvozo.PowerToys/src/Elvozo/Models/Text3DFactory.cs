using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;

namespace Elvozo.Models;

/// <summary>
/// Text3DFactory creates 3D text from the lines of the vector font (VectorFont): each character is drawn with 3D lines (Line3DFactory).
/// </summary>
public static class Text3DFactory
{
    private const short PolylineSeparator = -32768;

    /// <summary>
    /// Creates the 3D text model; position is the top left corner of the text, fontSize is the height of a text line.
    /// </summary>
    public static Model3D CreateText3D(Point3D position, Vector3D textDirection, Vector3D upDirection, string text, Color textColor, double fontSize, double lineThickness, Visual3D parentVisual)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        textDirection.Normalize();
        upDirection.Normalize();

        var font = VectorFont.Instance;
        double scale = fontSize / font.LineHeight;

        var linePositions = new Point3DCollection();

        double penX = 0;
        double penY = 0;

        foreach (char c in text)
        {
            if (c == '\n')
            {
                penX = 0;
                penY += font.LineHeight;
                continue;
            }

            if (c == '\r')
                continue;

            var glyph = font.GetGlyph(c);
            if (glyph == null)
                continue;

            AddGlyphLines(glyph, position, textDirection, upDirection, penX, penY, scale, linePositions);
            penX += glyph.Width;
        }

        if (linePositions.Count == 0)
            return null;

        return Line3DFactory.CreateMultiLine3D(linePositions, lineThickness, textColor, LineCap.Flat, LineCap.Flat, parentVisual);
    }

    /// <summary>
    /// Creates the 3D text model centered at the centerPosition.
    /// </summary>
    public static Model3D CreateCenteredText3D(Point3D centerPosition, Vector3D textDirection, Vector3D upDirection, string text, Color textColor, double fontSize, double lineThickness, Visual3D parentVisual)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        var textSize = GetTextSize(text, fontSize);

        var normalizedTextDirection = textDirection;
        normalizedTextDirection.Normalize();

        var normalizedUpDirection = upDirection;
        normalizedUpDirection.Normalize();

        var topLeftPosition = centerPosition - normalizedTextDirection * (textSize.Width / 2) + normalizedUpDirection * (textSize.Height / 2);

        return CreateText3D(topLeftPosition, textDirection, upDirection, text, textColor, fontSize, lineThickness, parentVisual);
    }

    /// <summary>
    /// Returns the size of the text (width of the longest line and height of all lines) for the font size.
    /// </summary>
    public static Size GetTextSize(string text, double fontSize)
    {
        var font = VectorFont.Instance;
        double scale = fontSize / font.LineHeight;

        double maxWidth = 0;
        double lineWidth = 0;
        int linesCount = 1;

        foreach (char c in text)
        {
            if (c == '\n')
            {
                maxWidth = Math.Max(maxWidth, lineWidth);
                lineWidth = 0;
                linesCount++;
                continue;
            }

            var glyph = c == '\r' ? null : font.GetGlyph(c);
            if (glyph != null)
                lineWidth += glyph.Width;
        }

        maxWidth = Math.Max(maxWidth, lineWidth);

        return new Size(maxWidth * scale, linesCount * font.LineHeight * scale);
    }

    // Adds the glyph polylines as line positions in pairs.
    private static void AddGlyphLines(Glyph glyph, Point3D position, Vector3D textDirection, Vector3D upDirection, double penX, double penY, double scale, Point3DCollection linePositions)
    {
        var points = glyph.Points;
        if (points == null)
            return;

        Point3D? previousPosition = null;

        int i = 0;
        while (i < points.Length)
        {
            if (points[i] == PolylineSeparator)
            {
                previousPosition = null;
                i++;
                continue;
            }

            if (i + 1 >= points.Length)
                break;

            var glyphPosition = position + textDirection * ((penX + points[i]) * scale) - upDirection * ((penY + points[i + 1]) * scale);

            if (previousPosition.HasValue)
            {
                linePositions.Add(previousPosition.Value);
                linePositions.Add(glyphPosition);
            }

            previousPosition = glyphPosition;
            i += 2;
        }
    }
}
