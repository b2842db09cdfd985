using System.Collections.Generic;

/// <summary>
/// One character of the vector font: its advance width and its polylines as flat x, y pairs
/// (y goes down; the value -32768 separates the polylines; null for characters without lines).
/// </summary>
class Glyph
{
    public int Width;
    public short[] Points;
}

/// <summary>
/// The glyphs of a vector font with the range of the characters they cover.
/// </summary>
class GlyphSet
{
    public char DefaultChar;
    public char FirstChar;
    public char LastChar;
    public int LineHeight;
    public Dictionary<char, Glyph> Glyphs;
}
