/*
 * Builds one fixed vector font and answers character lookups from it. The constructor calls
 * InitDefaultFont, which fills a GlyphSet with a Glyph for each code from 32 to 254, a line height
 * of 36 and '?' as the fallback character. GetGlyph first clamps a character to that range by
 * substituting the fallback, then looks it up in the dictionary. LineHeight forwards to the set.
 * Instance creates a shared VectorFont on its first read and returns that same object afterwards.
 * Lookups only read the table, so the only ordering rule is that InitDefaultFont must finish
 * before the table is used, and the constructor already ensures that.
 */
using System.Collections.Generic;

/// <summary>
/// Singleton logic for default font
/// </summary>
class VectorFont
{
    /// <summary>
    /// Holds the table built by InitDefaultFont. Only the end of that method assigns it, so it is
    /// non-null on any fully constructed instance, and LineHeight and GetGlyph read it without a
    /// null check.
    /// </summary>
    private GlyphSet defaultFont;
    /// <summary>
    /// Shared object behind Instance. It is null until Instance is first read; after that it holds
    /// the object every later read returns.
    /// </summary>
    private static VectorFont instance;

    /// <summary>
    /// Reads through to the GlyphSet, so for the table built here it yields 36. Callers get the
    /// height without reaching into the set.
    /// </summary>
    public int LineHeight { get { return defaultFont.LineHeight; } }

    /// <summary>
    /// The first read pays the full cost of building 223 glyphs; later reads return the stored
    /// object at no cost. The constructor is also public, so a caller can create a separate
    /// VectorFont, and that instance has its own table.
    /// </summary>
    public static VectorFont Instance
    {
        get
        {
            // Only a read that finds null constructs. Once the assignment has happened, later
            // reads skip the branch and return the stored object.
            if (instance == null)
            {
                instance = new VectorFont();
            }
            return instance;
        }
    }

    /// <summary>
    /// Each construction builds a new GlyphSet, a new dictionary and new Glyph objects. Two
    /// instances therefore share no glyph data.
    /// </summary>
    public VectorFont()
    {
        // Must run before the object is handed out, because LineHeight and GetGlyph dereference
        // defaultFont, which InitDefaultFont assigns only as its last step.
        InitDefaultFont();
    }

    /// <summary>
    /// Gets its result in two steps: clamp the code, then look it up in the dictionary. 'A' (65)
    /// lies within 32..254 and returns the entry with Width 18. A newline (10) is below 32, becomes
    /// '?' (63), and returns that entry, also Width 18. U+0100 (256) is above 254 and likewise
    /// becomes '?'. A space returns a Glyph whose Points is null.
    /// </summary>
    public Glyph GetGlyph(char c)
    {
        // A char compares by its UTF-16 code unit, so both limits are inclusive numeric bounds.
        // Each half of a surrogate pair is far above 254, so each half becomes DefaultChar
        // separately.
        if (c < defaultFont.FirstChar || c > defaultFont.LastChar)
            c = defaultFont.DefaultChar;

        // TryGetValue leaves output null when the key is absent, so a missing entry gives null
        // rather than an exception. The explicit assignment only restates that. In the table
        // below, every code from 32 to 254 has an entry, and so does the substituted '?'.
        if (!defaultFont.Glyphs.TryGetValue(c, out var output))
            output = null;
        // Returns the Glyph stored in the dictionary, not a copy. A caller that changes its Width
        // or Points changes what every later lookup through this instance sees.
        return output;
    }

    /// <summary>
    /// Builds the whole font in a local GlyphSet and assigns it to the field only at the end, so
    /// the field never refers to a half-filled set. Every entry goes in through Dictionary.Add,
    /// which throws ArgumentException on a repeated key. Each code can therefore be added once, and
    /// a repeated code would make the constructor, and so Instance, throw.
    /// </summary>
    void InitDefaultFont()
    {
        // This local has the same name as the field. Inside this method every plain defaultFont
        // means the local, and only this.defaultFont at the end reaches the field.
        var defaultFont = new GlyphSet();
        // GetGlyph substitutes this character for any out-of-range code, so it needs an entry of
        // its own. Code 63 is added below.
        defaultFont.DefaultChar = '?';
        // Codes 0 to 31 are the ASCII control characters. They have no entries, and GetGlyph
        // redirects them to DefaultChar.
        defaultFont.FirstChar = (char)32;
        // The bound is inclusive: code 254 gets its own glyph, while code 255 and everything above
        // it fall back to '?'.
        defaultFont.LastChar = (char)254;
        // Returned through VectorFont.LineHeight. The second value of each pair below reaches 32
        // in entries such as '(', '/' and '|', which stays under this height.
        defaultFont.LineHeight = 36;

        // Each Points array is a flat list of shorts split into runs by -32768, which is
        // short.MinValue. Runs here have even lengths and read naturally as pairs: the first value
        // of a pair mostly lies between 0 and Width, the second between 0 and 32. Entry 181 goes
        // as low as -3, and the separator stays far outside that range. A run whose last pair
        // repeats its first ends where it began.
        var glyphs = new Dictionary<char, Glyph>();


        // Code 32 carries only a Width of 10 and null Points. Anything that reads Points must
        // allow for null, as this entry shows.
        glyphs.Add((char)32, new Glyph()
        {
            Width = 10,
            Points = null
        });

        // Two runs separated by one -32768: a run of two pairs, then a ten-value run whose last
        // pair repeats its first, 5,23. That second run is, value for value, the whole of '.' at
        // code 46.
        glyphs.Add((char)33, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 4, 5, 18, -32768, 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // Two runs of two pairs each, at x 4 and x 12, both spanning y 4 to 11.
        glyphs.Add((char)34, new Glyph()
        {
            Width = 16,
            Points = new short[] { 4, 4, 4, 11, -32768, 12, 4, 12, 11 }
        });

        // Four runs of two pairs each, separated by three -32768 values. Two run from y 0 to 32
        // and two are level, at y 13 and y 19.
        glyphs.Add((char)35, new Glyph()
        {
            Width = 21,
            Points = new short[] { 11, 0, 4, 32, -32768, 17, 0, 10, 32, -32768, 4, 13, 18, 13, -32768, 3, 19, 17, 19 }
        });

        // The first two runs are two-pair runs from y 0 to 29. The third run has exactly the same
        // values as the single run of 'S' at code 83.
        glyphs.Add((char)36, new Glyph()
        {
            Width = 20,
            Points = new short[] { 8, 0, 8, 29, -32768, 12, 0, 12, 29, -32768, 17, 7, 15, 5, 12, 4, 8, 4, 5, 5, 3, 7, 3, 9, 4, 11, 5, 12, 7, 13, 13, 15, 15, 16, 16, 17, 17, 19, 17, 22, 15, 24, 12, 25, 8, 25, 5, 24, 3, 22 }
        });

        // Three runs. The first is a single two-pair run from 21,4 to 3,25. The third starts and
        // ends at 17,18.
        glyphs.Add((char)37, new Glyph()
        {
            Width = 24,
            Points = new short[] { 21, 4, 3, 25, -32768, 8, 4, 10, 6, 10, 8, 9, 10, 7, 11, 5, 11, 3, 9, 3, 7, 4, 5, 6, 4, 8, 4, 10, 5, 13, 6, 16, 6, 19, 5, 21, 4, -32768, 17, 18, 15, 19, 14, 21, 14, 23, 16, 25, 18, 25, 20, 24, 21, 22, 21, 20, 19, 18, 17, 18 }
        });

        // One long run with no separator, ending at 23,23.
        glyphs.Add((char)38, new Glyph()
        {
            Width = 26,
            Points = new short[] { 23, 13, 23, 12, 22, 11, 21, 11, 20, 12, 19, 14, 17, 19, 15, 22, 13, 24, 11, 25, 7, 25, 5, 24, 4, 23, 3, 21, 3, 19, 4, 17, 5, 16, 12, 12, 13, 11, 14, 9, 14, 7, 13, 5, 11, 4, 9, 5, 8, 7, 8, 9, 9, 12, 11, 15, 16, 22, 18, 24, 20, 25, 22, 25, 23, 24, 23, 23 }
        });

        // Single run with Width 10. Code 146 later repeats these exact values.
        glyphs.Add((char)39, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 6, 4, 5, 5, 4, 6, 5, 6, 7, 5, 9, 4, 10 }
        });

        // Mirror image of ')' at code 106: each first value here is 14 minus the first value
        // there, for example 11,0 against 3,0 and 4,14 against 10,14. Both entries have Width 14.
        glyphs.Add((char)40, new Glyph()
        {
            Width = 14,
            Points = new short[] { 11, 0, 9, 2, 7, 5, 5, 9, 4, 14, 4, 18, 5, 23, 7, 27, 9, 30, 11, 32 }
        });

        // Paired with code 40 by the rule first value = 14 minus the other's first value. The
        // second values are identical, running from 0 to 32.
        glyphs.Add((char)41, new Glyph()
        {
            Width = 14,
            Points = new short[] { 3, 0, 5, 2, 7, 5, 9, 9, 10, 14, 10, 18, 9, 23, 7, 27, 5, 30, 3, 32 }
        });

        // Three two-pair runs: one at x 8 from y 10 to 22, and two running between y 13 and y 19
        // in opposite directions.
        glyphs.Add((char)42, new Glyph()
        {
            Width = 16,
            Points = new short[] { 8, 10, 8, 22, -32768, 3, 13, 13, 19, -32768, 13, 13, 3, 19 }
        });

        // Two runs that cross at 13,16. The level run, 4,16 to 22,16, is the whole of '-' at code
        // 45, and both entries share Width 26.
        glyphs.Add((char)43, new Glyph()
        {

            Width = 26,
            Points = new short[] { 13, 7, 13, 25, -32768, 4, 16, 22, 16 }
        });

        // The first run is the same closed ten-value run as '.'. The second starts at 6,24 and
        // continues down to 4,29.
        glyphs.Add((char)44, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23, -32768, 6, 24, 6, 26, 5, 28, 4, 29 }
        });

        // A single level run that matches the horizontal run of '+', at Width 26.
        glyphs.Add((char)45, new Glyph()
        {
            Width = 26,
            Points = new short[] { 4, 16, 22, 16 }
        });

        // One closed ten-value run at Width 10. The same list is written out again for codes 127
        // to 144 and 147 to 160.
        glyphs.Add((char)46, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // A single two-pair run from 20,0 down to 2,32, covering the full 0..32 span.
        glyphs.Add((char)47, new Glyph()
        {
            Width = 22,
            Points = new short[] { 20, 0, 2, 32 }
        });

        // One run that starts and ends at 9,4 with no separator.
        glyphs.Add((char)48, new Glyph()
        {
            Width = 20,
            Points = new short[] { 9, 4, 6, 5, 4, 8, 3, 13, 3, 16, 4, 21, 6, 24, 9, 25, 11, 25, 14, 24, 16, 21, 17, 16, 17, 13, 16, 8, 14, 5, 11, 4, 9, 4 }
        });

        // One run of four pairs ending at 11,25.
        glyphs.Add((char)49, new Glyph()
        {
            Width = 20,
            Points = new short[] { 6, 8, 8, 7, 11, 4, 11, 25 }
        });

        // One run of fourteen pairs ending on the level run 3,25 to 17,25.
        glyphs.Add((char)50, new Glyph()
        {
            Width = 20,
            Points = new short[] { 4, 9, 4, 8, 5, 6, 6, 5, 8, 4, 12, 4, 14, 5, 15, 6, 16, 8, 16, 10, 15, 12, 13, 15, 3, 25, 17, 25 }
        });

        // One run. From the pair 16,14 onward its values match the tail of '5' at code 53.
        glyphs.Add((char)51, new Glyph()
        {
            Width = 20,
            Points = new short[] { 5, 4, 16, 4, 10, 12, 13, 12, 15, 13, 16, 14, 17, 17, 17, 19, 16, 22, 14, 24, 11, 25, 8, 25, 5, 24, 4, 23, 3, 21 }
        });

        // Two runs. The first has three pairs, 13,4 to 3,18 to 18,18; the second is 13,4 to 13,25.
        glyphs.Add((char)52, new Glyph()
        {
            Width = 20,
            Points = new short[] { 13, 4, 3, 18, 18, 18, -32768, 13, 4, 13, 25 }
        });

        // One run. It shares its tail, from 16,14 through 3,21, with '3' at code 51.
        glyphs.Add((char)53, new Glyph()
        {
            Width = 20,
            Points = new short[] { 15, 4, 5, 4, 4, 13, 5, 12, 8, 11, 11, 11, 14, 12, 16, 14, 17, 17, 17, 19, 16, 22, 14, 24, 11, 25, 8, 25, 5, 24, 4, 23, 3, 21 }
        });

        // One run of twenty-one pairs ending at 4,18.
        glyphs.Add((char)54, new Glyph()
        {
            Width = 20,
            Points = new short[] { 16, 7, 15, 5, 12, 4, 10, 4, 7, 5, 5, 8, 4, 13, 4, 18, 5, 22, 7, 24, 10, 25, 11, 25, 14, 24, 16, 22, 17, 19, 17, 18, 16, 15, 14, 13, 11, 12, 10, 12, 7, 13, 5, 15, 4, 18 }
        });

        // Two runs: a slanted run ending at 7,25, then a level run at y 4.
        glyphs.Add((char)55, new Glyph()
        {
            Width = 20,
            Points = new short[] { 17, 4, 7, 25, -32768, 3, 4, 17, 4 }
        });

        // One run that starts and ends at 8,4.
        glyphs.Add((char)56, new Glyph()
        {
            Width = 20,
            Points = new short[] { 8, 4, 5, 5, 4, 7, 4, 9, 5, 11, 7, 12, 11, 13, 14, 14, 16, 16, 17, 18, 17, 21, 16, 23, 15, 24, 12, 25, 8, 25, 5, 24, 4, 23, 3, 21, 3, 18, 4, 16, 6, 14, 9, 13, 13, 12, 15, 11, 16, 9, 16, 7, 15, 5, 12, 4, 8, 4 }
        });

        // One run of twenty-one pairs, starting at 16,11 and ending at 4,22.
        glyphs.Add((char)57, new Glyph()
        {
            Width = 20,
            Points = new short[] { 16, 11, 15, 14, 13, 16, 10, 17, 9, 17, 6, 16, 4, 14, 3, 11, 3, 10, 4, 7, 6, 5, 9, 4, 10, 4, 13, 5, 15, 7, 16, 11, 16, 16, 15, 21, 13, 24, 10, 25, 8, 25, 5, 24, 4, 22 }
        });

        // Two closed ten-value runs: the upper spans y 11 to 13, and the lower repeats '.' at y 23
        // to 25.
        glyphs.Add((char)58, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 11, 4, 12, 5, 13, 6, 12, 5, 11, -32768, 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // The upper run matches ':'. The lower run goes round the loop from 6,24 and continues
        // into the tail down to 4,29 in one run, where ',' uses two.
        glyphs.Add((char)59, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 11, 4, 12, 5, 13, 6, 12, 5, 11, -32768, 6, 24, 5, 25, 4, 24, 5, 23, 6, 24, 6, 26, 5, 28, 4, 29 }
        });

        // One run of three pairs. '>' at code 62 mirrors it with first values of 24 minus these.
        glyphs.Add((char)60, new Glyph()
        {
            Width = 24,
            Points = new short[] { 20, 7, 4, 16, 20, 25 }
        });

        // Two level runs at y 13 and y 19, both spanning x 4 to 22, at Width 26 like '+' and '-'.
        glyphs.Add((char)61, new Glyph()
        {
            Width = 26,
            Points = new short[] { 4, 13, 22, 13, -32768, 4, 19, 22, 19 }
        });

        // Mirror of '<': 20,7 / 4,16 / 20,25 becomes 4,7 / 20,16 / 4,25, at the same Width 24.
        glyphs.Add((char)62, new Glyph()
        {
            Width = 24,
            Points = new short[] { 4, 7, 20, 16, 4, 25 }
        });

        // This is the entry every out-of-range code resolves to. It has two runs: a fourteen-pair
        // run ending at 9,18, then a closed ten-value run at y 23 to 25.
        glyphs.Add((char)63, new Glyph()
        {
            Width = 18,
            Points = new short[] { 3, 9, 3, 8, 4, 6, 5, 5, 7, 4, 11, 4, 13, 5, 14, 6, 15, 8, 15, 10, 14, 12, 13, 13, 9, 15, 9, 18, -32768, 9, 23, 8, 24, 9, 25, 10, 24, 9, 23 }
        });

        // Width 27 and four runs, separated by three -32768 values. The third run is the longest
        // of the four.
        glyphs.Add((char)64, new Glyph()
        {
            Width = 27,
            Points = new short[] { 18, 12, 17, 10, 15, 9, 12, 9, 10, 10, 9, 11, 8, 14, 8, 17, 9, 19, 11, 20, 14, 20, 16, 19, 17, 17, -32768, 12, 9, 10, 11, 9, 14, 9, 17, 10, 19, 11, 20, -32768, 18, 9, 17, 17, 17, 19, 19, 20, 21, 20, 23, 18, 24, 15, 24, 13, 23, 10, 22, 8, 20, 6, 18, 5, 15, 4, 12, 4, 9, 5, 7, 6, 5, 8, 4, 10, 3, 13, 3, 16, 4, 19, 5, 21, 7, 23, 9, 24, 12, 25, 15, 25, 18, 24, 20, 23, 21, 22, -32768, 19, 9, 18, 17, 18, 19, 19, 20 }
        });

        // Three runs. The first two start from 9,4, and codes 192 to 197 repeat all three with
        // that starting pair moved to 9,5.
        glyphs.Add((char)65, new Glyph()
        {
            Width = 18,
            Points = new short[] { 9, 4, 1, 25, -32768, 9, 4, 17, 25, -32768, 4, 18, 14, 18 }
        });

        // Three runs: a stem at x 4, then two runs that each return to x 4.
        glyphs.Add((char)66, new Glyph()
        {
            Width = 21,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 13, 4, 16, 5, 17, 6, 18, 8, 18, 10, 17, 12, 16, 13, 13, 14, -32768, 4, 14, 13, 14, 16, 15, 17, 16, 18, 18, 18, 21, 17, 23, 16, 24, 13, 25, 4, 25 }
        });

        // One run of eighteen pairs from 18,9 to 18,20. 'G' at code 71 begins with the same
        // eighteen pairs.
        glyphs.Add((char)67, new Glyph()
        {
            Width = 21,
            Points = new short[] { 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20 }
        });

        // Two runs: the stem 4,4 to 4,25, then one run that starts at 4,4 and returns to 4,25.
        // Code 208 repeats both.
        glyphs.Add((char)68, new Glyph()
        {
            Width = 21,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 11, 4, 14, 5, 16, 7, 17, 9, 18, 12, 18, 17, 17, 20, 16, 22, 14, 24, 11, 25, 4, 25 }
        });

        // Four runs: a stem at x 4 and three level runs at y 4, 14 and 25. 'F' at code 70 is the
        // first three of them.
        glyphs.Add((char)69, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 17, 4, -32768, 4, 14, 12, 14, -32768, 4, 25, 17, 25 }
        });

        // The first three runs of 'E', at Width 18 instead of 19.
        glyphs.Add((char)70, new Glyph()
        {
            Width = 18,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 17, 4, -32768, 4, 14, 12, 14 }
        });

        // The eighteen pairs of 'C' extended to 18,17, plus a separate level run at y 17.
        glyphs.Add((char)71, new Glyph()
        {
            Width = 21,
            Points = new short[] { 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 18, 17, -32768, 13, 17, 18, 17 }
        });

        // Three runs: stems at x 4 and x 18, joined by a level run at y 14.
        glyphs.Add((char)72, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 25, -32768, 18, 4, 18, 25, -32768, 4, 14, 18, 14 }
        });

        // A single run at x 4 with Width 8. 'l' at code 108 has identical values.
        glyphs.Add((char)73, new Glyph()
        {
            Width = 8,
            Points = new short[] { 4, 4, 4, 25 }
        });

        // One run of ten pairs starting at 12,4 and ending at 2,18.
        glyphs.Add((char)74, new Glyph()
        {
            Width = 16,
            Points = new short[] { 12, 4, 12, 20, 11, 23, 10, 24, 8, 25, 6, 25, 4, 24, 3, 23, 2, 20, 2, 18 }
        });

        // Three runs: the stem, a run from 18,4 to 4,18, and a run from 9,13 to 18,25.
        glyphs.Add((char)75, new Glyph()
        {
            Width = 21,
            Points = new short[] { 4, 4, 4, 25, -32768, 18, 4, 4, 18, -32768, 9, 13, 18, 25 }
        });

        // Two runs: the stem and a level run at y 25.
        glyphs.Add((char)76, new Glyph()
        {
            Width = 17,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 25, 16, 25 }
        });

        // Four two-pair runs; the middle two meet at 12,25.
        glyphs.Add((char)77, new Glyph()
        {
            Width = 24,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 12, 25, -32768, 20, 4, 12, 25, -32768, 20, 4, 20, 25 }
        });

        // Three two-pair runs. Code 209 repeats them after a run of its own.
        glyphs.Add((char)78, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 18, 25, -32768, 18, 4, 18, 25 }
        });

        // One run that starts and ends at 9,4. 'Q' and codes 210 to 214 and 216 each repeat all of
        // it as one of their runs.
        glyphs.Add((char)79, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4 }
        });

        // Two runs: the stem and a run from 4,4 that returns to 4,15.
        glyphs.Add((char)80, new Glyph()
        {
            Width = 21,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 13, 4, 16, 5, 17, 6, 18, 8, 18, 11, 17, 13, 16, 14, 13, 15, 4, 15 }
        });

        // The full run of 'O', plus a two-pair run from 12,21 to 18,27 below the baseline of the
        // other letters.
        glyphs.Add((char)81, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, -32768, 12, 21, 18, 27 }
        });

        // Three runs: the stem, a run from 4,4 back to 4,14, and a run from 11,14 to 18,25.
        glyphs.Add((char)82, new Glyph()
        {
            Width = 21,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 13, 4, 16, 5, 17, 6, 18, 8, 18, 10, 17, 12, 16, 13, 13, 14, 4, 14, -32768, 11, 14, 18, 25 }
        });

        // One run with the same values as the third run of '$' at code 36.
        glyphs.Add((char)83, new Glyph()
        {
            Width = 20,
            Points = new short[] { 17, 7, 15, 5, 12, 4, 8, 4, 5, 5, 3, 7, 3, 9, 4, 11, 5, 12, 7, 13, 13, 15, 15, 16, 16, 17, 17, 19, 17, 22, 15, 24, 12, 25, 8, 25, 5, 24, 3, 22 }
        });

        // Two runs: a stem at x 8 and a level run at y 4 from x 1 to 15.
        glyphs.Add((char)84, new Glyph()
        {
            Width = 16,
            Points = new short[] { 8, 4, 8, 25, -32768, 1, 4, 15, 4 }
        });

        // One run from 4,4 to 18,4. Codes 217 to 220 repeat it as their first run.
        glyphs.Add((char)85, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 19, 5, 22, 7, 24, 10, 25, 12, 25, 15, 24, 17, 22, 18, 19, 18, 4 }
        });

        // Two two-pair runs that meet at 9,25.
        glyphs.Add((char)86, new Glyph()
        {
            Width = 18,
            Points = new short[] { 1, 4, 9, 25, -32768, 17, 4, 9, 25 }
        });

        // Four two-pair runs meeting in pairs at 7,25, 12,4 and 17,25.
        glyphs.Add((char)87, new Glyph()
        {
            Width = 24,
            Points = new short[] { 2, 4, 7, 25, -32768, 12, 4, 7, 25, -32768, 12, 4, 17, 25, -32768, 22, 4, 17, 25 }
        });

        // Two two-pair runs that cross between y 4 and y 25.
        glyphs.Add((char)88, new Glyph()
        {
            Width = 20,
            Points = new short[] { 3, 4, 17, 25, -32768, 17, 4, 3, 25 }
        });

        // Two runs that join at 9,14. Code 221 repeats both and adds a third.
        glyphs.Add((char)89, new Glyph()
        {
            Width = 18,
            Points = new short[] { 1, 4, 9, 14, 9, 25, -32768, 17, 4, 9, 14 }
        });

        // Three two-pair runs: a slant and level runs at y 4 and y 25.
        glyphs.Add((char)90, new Glyph()
        {
            Width = 20,
            Points = new short[] { 17, 4, 3, 25, -32768, 3, 4, 17, 4, -32768, 3, 25, 17, 25 }
        });

        // Four runs: two verticals at x 4 and x 5 spanning y 1 to 31, plus level runs at y 1 and y
        // 31. ']' at code 93 uses the same layout at x 9 and x 10.
        glyphs.Add((char)91, new Glyph()
        {
            Width = 14,
            Points = new short[] { 4, 1, 4, 31, -32768, 5, 1, 5, 31, -32768, 4, 1, 11, 1, -32768, 4, 31, 11, 31 }
        });

        // A single run from 0,4 to 14,28. Its first value reaches 14, equal to Width.
        glyphs.Add((char)92, new Glyph()
        {
            Width = 14,
            Points = new short[] { 0, 4, 14, 28 }
        });

        // Same four-run layout as '[', with the verticals at x 9 and x 10 and the level runs
        // ending at x 10.
        glyphs.Add((char)93, new Glyph()
        {
            Width = 14,
            Points = new short[] { 9, 1, 9, 31, -32768, 10, 1, 10, 31, -32768, 3, 1, 10, 1, -32768, 3, 31, 10, 31 }
        });

        // Two runs of three pairs that differ only in the middle pair's second value, 13 against
        // 14.
        glyphs.Add((char)94, new Glyph()
        {
            Width = 22,
            Points = new short[] { 3, 18, 11, 13, 19, 18, -32768, 3, 18, 11, 14, 19, 18 }
        });

        // A single level run at y 24 running from x 14 back to x 0, spanning the whole Width of
        // 14.
        glyphs.Add((char)95, new Glyph()
        {
            Width = 14,
            Points = new short[] { 14, 24, 0, 24 }
        });

        // One run of seven pairs. Code 145 repeats it exactly.
        glyphs.Add((char)96, new Glyph()
        {
            Width = 10,
            Points = new short[] { 6, 4, 5, 5, 4, 7, 4, 9, 5, 10, 6, 9, 5, 8 }
        });

        // Two runs: a stem at x 15 from y 11 to 25, then a run identical to the whole of 'c' at
        // code 99. Codes 224 to 229 repeat both.
        glyphs.Add((char)97, new Glyph()
        {
            Width = 19,
            Points = new short[] { 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Two runs: a stem from y 4 to 25, then a fourteen-pair run that 'p' at code 112 repeats
        // exactly.
        glyphs.Add((char)98, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 14, 6, 12, 8, 11, 11, 11, 13, 12, 15, 14, 16, 17, 16, 19, 15, 22, 13, 24, 11, 25, 8, 25, 6, 24, 4, 22 }
        });

        // One run of fourteen pairs from 15,14 to 15,22. The same run appears in 'a', 'd', 'g',
        // 'q', 162 and 231.
        glyphs.Add((char)99, new Glyph()
        {
            Width = 18,
            Points = new short[] { 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Same as 'a' except that the stem starts at y 4 instead of y 11.
        glyphs.Add((char)100, new Glyph()
        {
            Width = 19,
            Points = new short[] { 15, 4, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // One run: a level pair 3,17 to 15,17, then a curve back round to 15,22. Codes 232 to 235
        // repeat it.
        glyphs.Add((char)101, new Glyph()
        {
            Width = 18,
            Points = new short[] { 3, 17, 15, 17, 15, 15, 14, 13, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Two runs. The level run 2,11 to 9,11 is also the second run of 't' at code 116.
        glyphs.Add((char)102, new Glyph()
        {
            Width = 12,
            Points = new short[] { 10, 4, 8, 4, 6, 5, 5, 8, 5, 25, -32768, 2, 11, 9, 11 }
        });

        // Two runs. The first drops from 15,11 to 15,27 and curls to 6,31; the second is the 'c'
        // run.
        glyphs.Add((char)103, new Glyph()
        {
            Width = 19,
            Points = new short[] { 15, 11, 15, 27, 14, 30, 13, 31, 11, 32, 8, 32, 6, 31, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Two runs. The second matches the second run of 'n' at code 110, whose stem starts at y
        // 11 instead of y 4.
        glyphs.Add((char)104, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 15, 7, 12, 9, 11, 12, 11, 14, 12, 15, 15, 15, 25 }
        });

        // Two runs: a closed loop at y 3 to 5, and a stem from 4,11 to 4,25 that codes 236 to 239
        // repeat.
        glyphs.Add((char)105, new Glyph()
        {
            Width = 8,
            Points = new short[] { 3, 4, 4, 5, 5, 4, 4, 3, 3, 4, -32768, 4, 11, 4, 25 }
        });

        // Two runs: a closed loop at x 5 to 7, and a run from 6,11 down to 1,32.
        glyphs.Add((char)106, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 4, 6, 5, 7, 4, 6, 3, 5, 4, -32768, 6, 11, 6, 28, 5, 31, 3, 32, 1, 32 }
        });

        // Three two-pair runs: a stem and two slants that meet the stem and the second slant at
        // 8,17.
        glyphs.Add((char)107, new Glyph()
        {
            Width = 17,
            Points = new short[] { 4, 4, 4, 25, -32768, 14, 11, 4, 21, -32768, 8, 17, 15, 25 }
        });

        // Same values and Width as 'I' at code 73.
        glyphs.Add((char)108, new Glyph()
        {
            Width = 8,
            Points = new short[] { 4, 4, 4, 25 }
        });

        // Width 30, with three runs. The first two match 'n'; the third is the second run moved
        // right by 11, so 4,15 becomes 15,15 and 15,25 becomes 26,25.
        glyphs.Add((char)109, new Glyph()
        {
            Width = 30,
            Points = new short[] { 4, 11, 4, 25, -32768, 4, 15, 7, 12, 9, 11, 12, 11, 14, 12, 15, 15, 15, 25, -32768, 15, 15, 18, 12, 20, 11, 23, 11, 25, 12, 26, 15, 26, 25 }
        });

        // Two runs: a stem from y 11 to 25, and a run that rises from 4,15 and drops to 15,25.
        // Code 241 repeats both.
        glyphs.Add((char)110, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 11, 4, 25, -32768, 4, 15, 7, 12, 9, 11, 12, 11, 14, 12, 15, 15, 15, 25 }
        });

        // One run that starts and ends at 8,11. Codes 242 to 246 and 248 repeat it.
        glyphs.Add((char)111, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11 }
        });

        // Two runs: a stem from y 11 to 32, then the same fourteen pairs as the second run of 'b'.
        glyphs.Add((char)112, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 11, 4, 32, -32768, 4, 14, 6, 12, 8, 11, 11, 11, 13, 12, 15, 14, 16, 17, 16, 19, 15, 22, 13, 24, 11, 25, 8, 25, 6, 24, 4, 22 }
        });

        // Two runs: a stem at x 15 from y 11 to 32, then the 'c' run.
        glyphs.Add((char)113, new Glyph()
        {
            Width = 19,
            Points = new short[] { 15, 11, 15, 32, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Two runs: a stem at x 4 from y 11 to 25, and a run from 4,17 ending at 12,11.
        glyphs.Add((char)114, new Glyph()
        {
            Width = 13,
            Points = new short[] { 4, 11, 4, 25, -32768, 4, 17, 5, 14, 7, 12, 9, 11, 12, 11 }
        });

        // One run of seventeen pairs starting at 14,14 and ending at 3,22.
        glyphs.Add((char)115, new Glyph()
        {
            Width = 17,
            Points = new short[] { 14, 14, 13, 12, 10, 11, 7, 11, 4, 12, 3, 14, 4, 16, 6, 17, 11, 18, 13, 19, 14, 21, 14, 22, 13, 24, 10, 25, 7, 25, 4, 24, 3, 22 }
        });

        // Two runs. The second, 2,11 to 9,11, is the same level run as in 'f'.
        glyphs.Add((char)116, new Glyph()
        {
            Width = 12,
            Points = new short[] { 5, 4, 5, 21, 6, 24, 8, 25, 10, 25, -32768, 2, 11, 9, 11 }
        });

        // Two runs: one from 4,11 ending at 15,21, then a stem at x 15 from y 11 to 25. Codes 249
        // to 252 repeat both.
        glyphs.Add((char)117, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 11, 4, 21, 5, 24, 7, 25, 10, 25, 12, 24, 15, 21, -32768, 15, 11, 15, 25 }
        });

        // Two two-pair runs that meet at 8,25. 'y' at code 121 extends the second one.
        glyphs.Add((char)118, new Glyph()
        {
            Width = 16,
            Points = new short[] { 2, 11, 8, 25, -32768, 14, 11, 8, 25 }
        });

        // Four two-pair runs meeting at 7,25, 11,11 and 15,25.
        glyphs.Add((char)119, new Glyph()
        {
            Width = 22,
            Points = new short[] { 3, 11, 7, 25, -32768, 11, 11, 7, 25, -32768, 11, 11, 15, 25, -32768, 19, 11, 15, 25 }
        });

        // Two two-pair runs that cross between y 11 and y 25.
        glyphs.Add((char)120, new Glyph()
        {
            Width = 17,
            Points = new short[] { 3, 11, 14, 25, -32768, 14, 11, 3, 25 }
        });

        // The two runs of 'v', with the second continuing past 8,25 down to 1,32. Code 253 repeats
        // both.
        glyphs.Add((char)121, new Glyph()
        {
            Width = 16,
            Points = new short[] { 2, 11, 8, 25, -32768, 14, 11, 8, 25, 6, 29, 4, 31, 2, 32, 1, 32 }
        });

        // Three two-pair runs: a slant and level runs at y 11 and y 25.
        glyphs.Add((char)122, new Glyph()
        {
            Width = 17,
            Points = new short[] { 14, 11, 3, 25, -32768, 3, 11, 14, 11, -32768, 3, 25, 14, 25 }
        });

        // Three runs spanning y 0 to 32. '}' at code 125 mirrors them with first values of 14
        // minus these, for example 9,0 against 5,0.
        glyphs.Add((char)123, new Glyph()
        {
            Width = 14,
            Points = new short[] { 9, 0, 7, 1, 6, 2, 5, 4, 5, 6, 6, 8, 7, 9, 8, 11, 8, 13, 6, 15, -32768, 7, 1, 6, 3, 6, 5, 7, 7, 8, 8, 9, 10, 9, 12, 8, 14, 4, 16, 8, 18, 9, 20, 9, 22, 8, 24, 7, 25, 6, 27, 6, 29, 7, 31, -32768, 6, 17, 8, 19, 8, 21, 7, 23, 6, 24, 5, 26, 5, 28, 6, 30, 7, 31, 9, 32 }
        });

        // A single vertical run at x 4 spanning 0 to 32, with Width 8.
        glyphs.Add((char)124, new Glyph()
        {
            Width = 8,
            Points = new short[] { 4, 0, 4, 32 }
        });

        // Mirror of '{': 4,16 there corresponds to 10,16 here, and the second values are
        // unchanged.
        glyphs.Add((char)125, new Glyph()
        {
            Width = 14,
            Points = new short[] { 5, 0, 7, 1, 8, 2, 9, 4, 9, 6, 8, 8, 7, 9, 6, 11, 6, 13, 8, 15, -32768, 7, 1, 8, 3, 8, 5, 7, 7, 6, 8, 5, 10, 5, 12, 6, 14, 10, 16, 6, 18, 5, 20, 5, 22, 6, 24, 7, 25, 8, 27, 8, 29, 7, 31, -32768, 8, 17, 6, 19, 6, 21, 7, 23, 8, 24, 9, 26, 9, 28, 8, 30, 7, 31, 5, 32 }
        });

        // Two runs, each ending at x 21.
        glyphs.Add((char)126, new Glyph()
        {
            Width = 24,
            Points = new short[] { 3, 19, 3, 17, 4, 14, 6, 13, 8, 13, 10, 14, 14, 17, 16, 18, 18, 18, 20, 17, 21, 15, -32768, 3, 17, 4, 15, 6, 14, 8, 14, 10, 15, 14, 18, 16, 19, 18, 19, 20, 18, 21, 15, 21, 13 }
        });

        // Code 127, ASCII DEL, reuses the closed ten-value run of '.' at Width 10. Codes 128 to
        // 144 below do the same, each with its own array.
        glyphs.Add((char)127, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // Codes 128 to 159 are Unicode's C1 control codes. Here each one repeats the '.' run at
        // Width 10 instead of falling back to '?'.
        glyphs.Add((char)128, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)129, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)130, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)131, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)132, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)133, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)134, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)135, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)136, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)137, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)138, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)139, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)140, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)141, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)142, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)143, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)144, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // Code 145 has exactly the values and Width of '`' at code 96.
        glyphs.Add((char)145, new Glyph()
        {
            Width = 10,
            Points = new short[] { 6, 4, 5, 5, 4, 7, 4, 9, 5, 10, 6, 9, 5, 8 }
        });

        // Code 146 has exactly the values and Width of the apostrophe at code 39.
        glyphs.Add((char)146, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 6, 4, 5, 5, 4, 6, 5, 6, 7, 5, 9, 4, 10 }
        });

        // From code 147 through 160, each entry again repeats the '.' run at Width 10.
        glyphs.Add((char)147, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)148, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)149, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)150, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)151, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)152, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)153, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)154, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)155, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)156, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)157, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)158, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        glyphs.Add((char)159, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // Code 160 is the last of the consecutive entries that repeat the '.' run.
        glyphs.Add((char)160, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 23, 4, 24, 5, 25, 6, 24, 5, 23 }
        });

        // Three runs: a vertical from y 9 to 24, a short two-pair run at the top, and a small loop
        // around 5,5 to 5,7.
        glyphs.Add((char)161, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 9, 5, 24, -32768, 5, 5, 6, 6, -32768, 5, 5, 4, 6, 5, 7, 6, 6 }
        });

        // The 'c' run, followed by a vertical run at x 9 from y 8 to 28.
        glyphs.Add((char)162, new Glyph()
        {
            Width = 18,
            Points = new short[] { 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, -32768, 9, 8, 9, 28 }
        });

        // Two runs: a long run from 14,9 to 15,23, and a level run at y 15.
        glyphs.Add((char)163, new Glyph()
        {
            Width = 20,
            Points = new short[] { 14, 9, 12, 7, 10, 7, 8, 10, 7, 17, 6, 23, 4, 25, 3, 25, 2, 24, 2, 23, 3, 22, 4, 22, 9, 25, 13, 25, 15, 23, -32768, 5, 15, 10, 15 }
        });

        // Five runs. The first two, the 'c'-like arc and 13,12 through 15,22, are the same as the
        // first two runs of codes 169 and 174.
        glyphs.Add((char)164, new Glyph()
        {
            Width = 19,
            Points = new short[] { 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, -32768, 13, 12, 15, 14, 16, 17, 16, 19, 15, 22, -32768, 4, 14, 1, 11, -32768, 4, 22, 1, 25, -32768, 15, 14, 18, 11, -32768, 15, 22, 18, 25 }
        });

        // Five two-pair runs: level runs at y 13 and y 16, a vertical from 8,14 to 8,23, and two
        // slants rising from 8,14.
        glyphs.Add((char)165, new Glyph()
        {
            Width = 16,
            Points = new short[] { 4, 13, 12, 13, -32768, 4, 16, 12, 16, -32768, 8, 14, 8, 23, -32768, 8, 14, 4, 6, -32768, 8, 14, 12, 6 }
        });

        // Two vertical runs at x 5, from y 5 to 12 and from y 15 to 23.
        glyphs.Add((char)166, new Glyph()
        {
            Width = 10,
            Points = new short[] { 5, 5, 5, 12, -32768, 5, 15, 5, 23 }
        });

        // Four runs between y 7 and y 21, at Width 14.
        glyphs.Add((char)167, new Glyph()
        {
            Width = 14,
            Points = new short[] { 6, 7, 8, 7, 9, 8, 9, 9, -32768, 6, 7, 5, 8, 5, 10, 6, 11, 9, 13, -32768, 6, 11, 5, 12, 5, 14, 6, 15, 9, 17, -32768, 9, 13, 10, 14, 10, 16, 9, 17, 10, 18, 10, 20, 9, 21, 7, 21, 6, 20, 6, 19 }
        });

        // Four runs. The third, 4,8,4,8, has both of its pairs at the same point.
        glyphs.Add((char)168, new Glyph()
        {
            Width = 12,
            Points = new short[] { 2, 8, 3, 7, -32768, 2, 8, 3, 9, 4, 8, 3, 7, -32768, 4, 8, 4, 8, -32768, 8, 8, 9, 9, 10, 8, 9, 7, 8, 8 }
        });

        // Shares its first two runs with code 164 and adds two inner runs near the middle.
        glyphs.Add((char)169, new Glyph()
        {
            Width = 19,
            Points = new short[] { 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, -32768, 13, 12, 15, 14, 16, 17, 16, 19, 15, 22, -32768, 9, 14, 10, 14, 12, 15, -32768, 9, 14, 7, 15, 6, 17, 6, 19, 7, 21, 9, 22, 10, 22, 12, 21 }
        });

        // Eleven two-pair runs separated by ten -32768 values, each run a single segment.
        glyphs.Add((char)170, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 12, 11, 12, -32768, 5, 24, 13, 24, -32768, 6, 13, 5, 15, -32768, 8, 12, 6, 13, -32768, 5, 15, 5, 18, -32768, 8, 21, 11, 21, -32768, 6, 20, 8, 21, -32768, 5, 18, 6, 20, -32768, 11, 12, 13, 14, -32768, 13, 12, 13, 21, -32768, 11, 21, 13, 19 }
        });

        // Four two-pair runs forming two chevrons with tips at 1,21 and 5,21. Code 187 uses the
        // same pattern with tips at 9,21 and 13,21.
        glyphs.Add((char)171, new Glyph()
        {
            Width = 14,
            Points = new short[] { 1, 21, 6, 27, -32768, 1, 21, 6, 15, -32768, 5, 21, 10, 27, -32768, 5, 21, 10, 15 }
        });

        // Two runs meeting at 13,21: one down to 13,27 and one left to 2,21.
        glyphs.Add((char)172, new Glyph()
        {
            Width = 14,
            Points = new short[] { 13, 21, 13, 27, -32768, 13, 21, 2, 21 }
        });

        // A single level run at y 20, from x 2 to 8.
        glyphs.Add((char)173, new Glyph()
        {
            Width = 10,
            Points = new short[] { 2, 20, 8, 20 }
        });

        // Shares its first two runs with code 164, followed by five further runs inside.
        glyphs.Add((char)174, new Glyph()
        {
            Width = 19,
            Points = new short[] { 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, -32768, 13, 12, 15, 14, 16, 17, 16, 19, 15, 22, -32768, 7, 14, 11, 14, 13, 15, 13, 17, -32768, 7, 14, 7, 22, -32768, 11, 19, 7, 19, -32768, 10, 19, 13, 22, -32768, 11, 19, 13, 17 }
        });

        // A single level run at y 8, from x 2 to 8.
        glyphs.Add((char)175, new Glyph()
        {
            Width = 10,
            Points = new short[] { 2, 8, 8, 8 }
        });

        // Two runs. The second starts and ends at 10,7.
        glyphs.Add((char)176, new Glyph()
        {
            Width = 19,
            Points = new short[] { 9, 7, 10, 7, -32768, 9, 7, 8, 8, 8, 9, 9, 10, 10, 10, 11, 9, 11, 8, 10, 7 }
        });

        // Three two-pair runs: level runs at y 13 and y 19, with a vertical at x 10 between them.
        glyphs.Add((char)177, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 13, 14, 13, -32768, 10, 9, 10, 17, -32768, 6, 19, 14, 19 }
        });

        // Its first three runs, 8,7 to 10,7, 8,7 to 7,8 and 11,8 to 10,7, are shared with codes
        // 179 and 186.
        glyphs.Add((char)178, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 7, 10, 7, -32768, 8, 7, 7, 8, -32768, 11, 8, 10, 7, -32768, 11, 8, 11, 9, 7, 13, 11, 13 }
        });

        // The three opening runs of code 178, then three more runs down to y 13.
        glyphs.Add((char)179, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 7, 10, 7, -32768, 8, 7, 7, 8, -32768, 11, 8, 10, 7, -32768, 11, 8, 11, 9, 10, 10, 8, 10, -32768, 10, 10, 11, 11, 11, 12, 10, 13, 8, 13, -32768, 7, 12, 8, 13 }
        });

        // A single two-pair run from 12,6 to 8,9.
        glyphs.Add((char)180, new Glyph()
        {
            Width = 19,
            Points = new short[] { 12, 6, 8, 9 }
        });

        // Three runs. The first reaches first values of -1 and -3, which shows that coordinates
        // can be negative and stay well clear of the -32768 separator.
        glyphs.Add((char)181, new Glyph()
        {
            Width = 19,
            Points = new short[] { 2, 16, 1, 23, 0, 26, -1, 28, -3, 30, -32768, 2, 11, 2, 18, 3, 22, 4, 23, 6, 24, 7, 24, 9, 23, 10, 22, 11, 18, 11, 11, -32768, 11, 18, 12, 21, 13, 23, 14, 24 }
        });

        // Four runs. The last one returns to 8,12.
        glyphs.Add((char)182, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 8, 14, 8, -32768, 12, 8, 12, 23, -32768, 8, 8, 8, 23, -32768, 6, 8, 5, 9, 5, 11, 6, 12, 8, 12 }
        });

        // Four runs. The first, 10,8,10,8, has both of its pairs at the same point.
        glyphs.Add((char)183, new Glyph()
        {
            Width = 19,
            Points = new short[] { 10, 8, 10, 8, -32768, 10, 12, 9, 13, 10, 14, -32768, 11, 13, 10, 14, -32768, 11, 13, 10, 12 }
        });

        // Four two-pair runs between y 20 and y 23.
        glyphs.Add((char)184, new Glyph()
        {
            Width = 19,
            Points = new short[] { 9, 23, 8, 22, -32768, 11, 22, 10, 20, -32768, 11, 22, 10, 23, -32768, 9, 23, 10, 23 }
        });

        // Two runs that meet at 9,6.
        glyphs.Add((char)185, new Glyph()
        {
            Width = 19,
            Points = new short[] { 9, 6, 8, 8, -32768, 9, 6, 9, 13 }
        });

        // The three opening runs of code 178, followed by three more runs.
        glyphs.Add((char)186, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 7, 10, 7, -32768, 8, 7, 7, 8, -32768, 11, 8, 10, 7, -32768, 11, 8, 11, 9, 10, 10, -32768, 7, 13, 11, 13, -32768, 10, 10, 8, 10, 7, 9, 7, 8 }
        });

        // Same chevron pattern as code 171, with tips at 9,21 and 13,21.
        glyphs.Add((char)187, new Glyph()
        {
            Width = 14,
            Points = new short[] { 9, 21, 4, 27, -32768, 9, 21, 4, 15, -32768, 13, 21, 8, 27, -32768, 13, 21, 8, 15 }
        });

        // Six two-pair runs, including a long slant from 15,6 to 4,22.
        glyphs.Add((char)188, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 6, 5, 8, -32768, 6, 6, 6, 13, -32768, 13, 15, 10, 20, -32768, 13, 15, 13, 22, -32768, 15, 6, 4, 22, -32768, 13, 20, 10, 20 }
        });

        // Six runs, including a long slant from 14,7 to 5,22.
        glyphs.Add((char)189, new Glyph()
        {
            Width = 19,
            Points = new short[] { 12, 16, 14, 16, -32768, 12, 16, 11, 17, -32768, 15, 17, 14, 16, -32768, 15, 17, 15, 18, 11, 22, 15, 22, -32768, 14, 7, 5, 22, -32768, 6, 13, 6, 7, 5, 9 }
        });

        // Twelve runs separated by eleven -32768 values, the largest run count in the table,
        // beginning with a long slant from 3,22 to 16,6.
        glyphs.Add((char)190, new Glyph()
        {
            Width = 19,
            Points = new short[] { 3, 22, 16, 6, -32768, 15, 15, 15, 21, -32768, 15, 15, 12, 19, 15, 19, -32768, 3, 6, 5, 6, -32768, 3, 6, 2, 7, -32768, 6, 7, 5, 6, -32768, 6, 8, 5, 9, 3, 9, -32768, 5, 9, 6, 10, -32768, 6, 11, 5, 12, 3, 12, -32768, 2, 11, 3, 12, -32768, 6, 7, 6, 8, -32768, 6, 10, 6, 11 }
        });

        // Two runs: a closed loop around 9,4 to 9,6, then a run from 9,9 to 15,20.
        glyphs.Add((char)191, new Glyph()
        {
            Width = 18,
            Points = new short[] { 9, 4, 8, 5, 9, 6, 10, 5, 9, 4, -32768, 9, 9, 9, 12, 8, 14, 7, 15, 5, 16, 4, 17, 3, 19, 3, 21, 4, 23, 5, 24, 7, 25, 11, 25, 13, 24, 14, 23, 15, 21, 15, 20 }
        });

        // A two-pair run at the top, then the three runs of 'A' with 9,4 replaced by 9,5. Codes
        // 193 to 197 reuse those three runs.
        glyphs.Add((char)192, new Glyph()
        {
            Width = 18,
            Points = new short[] { 4, 1, 8, 4, -32768, 9, 5, 1, 25, -32768, 9, 5, 17, 25, -32768, 4, 18, 14, 18 }
        });

        // Same as code 192 except the top run, which goes from 15,1 to 10,4.
        glyphs.Add((char)193, new Glyph()
        {
            Width = 18,
            Points = new short[] { 15, 1, 10, 4, -32768, 9, 5, 1, 25, -32768, 9, 5, 17, 25, -32768, 4, 18, 14, 18 }
        });

        // The 'A' runs with apex 9,5, set between two top runs that meet at 9,1.
        glyphs.Add((char)194, new Glyph()
        {
            Width = 18,
            Points = new short[] { 9, 1, 14, 4, -32768, 9, 5, 1, 25, -32768, 9, 5, 17, 25, -32768, 4, 18, 14, 18, -32768, 9, 1, 4, 4 }
        });

        // A top run of eight pairs, then the 'A' runs with apex 9,5. The top run equals the first
        // run of code 209 with every first value reduced by 2.
        glyphs.Add((char)195, new Glyph()
        {
            Width = 18,
            Points = new short[] { 4, 3, 5, 2, 7, 1, 8, 1, 11, 4, 12, 4, 14, 3, 15, 2, -32768, 9, 5, 1, 25, -32768, 9, 5, 17, 25, -32768, 4, 18, 14, 18 }
        });

        // The 'A' runs with apex 9,5 come first, followed by two closed loops at y 1 to 3.
        glyphs.Add((char)196, new Glyph()
        {
            Width = 18,
            Points = new short[] { 9, 5, 1, 25, -32768, 9, 5, 17, 25, -32768, 4, 18, 14, 18, -32768, 6, 1, 5, 2, 6, 3, 7, 2, 6, 1, -32768, 13, 1, 12, 2, 13, 3, 14, 2, 13, 1 }
        });

        // The 'A' runs with apex 9,5, followed by a closed loop starting and ending at 7,4.
        glyphs.Add((char)197, new Glyph()
        {
            Width = 18,
            Points = new short[] { 9, 5, 1, 25, -32768, 9, 5, 17, 25, -32768, 4, 18, 14, 18, -32768, 7, 4, 7, 2, 8, 1, 10, 1, 11, 2, 11, 4, 10, 5, 8, 5, 7, 4 }
        });

        // Six two-pair runs, including a stem at x 9 and level runs at y 4, 14 and 25.
        glyphs.Add((char)198, new Glyph()
        {
            Width = 19,
            Points = new short[] { 9, 4, 9, 25, -32768, 8, 4, 18, 4, -32768, 9, 14, 15, 14, -32768, 9, 25, 18, 25, -32768, 8, 4, 1, 25, -32768, 9, 19, 3, 19 }
        });

        // Four runs. The last one reaches down to y 30, below the other capitals.
        glyphs.Add((char)199, new Glyph()
        {
            Width = 18,
            Points = new short[] { 7, 4, 11, 4, -32768, 7, 4, 5, 5, 3, 7, 1, 12, 1, 17, 3, 22, 5, 24, 7, 25, 11, 25, 13, 24, 15, 22, 16, 20, -32768, 11, 4, 13, 5, 15, 7, 16, 9, -32768, 8, 25, 9, 26, 11, 27, 11, 29, 9, 30, 7, 30, 5, 28 }
        });

        // A top run from 7,1 to 14,3, then the four runs of 'E' unchanged. Codes 201 to 203 reuse
        // the same four runs.
        glyphs.Add((char)200, new Glyph()
        {
            Width = 19,
            Points = new short[] { 7, 1, 14, 3, -32768, 4, 4, 4, 25, -32768, 4, 4, 17, 4, -32768, 4, 14, 12, 14, -32768, 4, 25, 17, 25 }
        });

        // Same as code 200 except the top run, which goes from 13,1 to 7,3.
        glyphs.Add((char)201, new Glyph()
        {
            Width = 19,
            Points = new short[] { 13, 1, 7, 3, -32768, 4, 4, 4, 25, -32768, 4, 4, 17, 4, -32768, 4, 14, 12, 14, -32768, 4, 25, 17, 25 }
        });

        // The 'E' runs between two top runs that meet at 11,1.
        glyphs.Add((char)202, new Glyph()
        {
            Width = 19,
            Points = new short[] { 11, 1, 6, 3, -32768, 4, 4, 4, 25, -32768, 4, 4, 17, 4, -32768, 4, 14, 12, 14, -32768, 4, 25, 17, 25, -32768, 11, 1, 16, 3 }
        });

        // The 'E' runs come first, followed by two closed loops at y 1 to 3.
        glyphs.Add((char)203, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 17, 4, -32768, 4, 14, 12, 14, -32768, 4, 25, 17, 25, -32768, 6, 1, 5, 2, 6, 3, 7, 2, 6, 1, -32768, 16, 2, 15, 3, 14, 2, 15, 1, 16, 2 }
        });

        // A top run, then a stem at x 10. Codes 204 to 207 use Width 19 rather than the Width 8 of
        // 'I'.
        glyphs.Add((char)204, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 1, 11, 3, -32768, 10, 4, 10, 25 }
        });

        // Same stem as code 204 with the top run from 16,1 to 9,3.
        glyphs.Add((char)205, new Glyph()
        {
            Width = 19,
            Points = new short[] { 16, 1, 9, 3, -32768, 10, 4, 10, 25 }
        });

        // The stem at x 10 between two top runs that meet at 10,1.
        glyphs.Add((char)206, new Glyph()
        {
            Width = 19,
            Points = new short[] { 10, 1, 6, 3, -32768, 10, 4, 10, 25, -32768, 10, 1, 14, 3 }
        });

        // A stem at x 11 followed by two closed loops at y 1 to 3.
        glyphs.Add((char)207, new Glyph()
        {
            Width = 19,
            Points = new short[] { 11, 4, 11, 25, -32768, 6, 1, 5, 2, 6, 3, 7, 2, 6, 1, -32768, 16, 2, 15, 3, 14, 2, 15, 1, 16, 2 }
        });

        // The two runs of 'D', plus a level run from 3,15 to 11,15.
        glyphs.Add((char)208, new Glyph()
        {
            Width = 21,
            Points = new short[] { 4, 4, 4, 25, -32768, 4, 4, 11, 4, 14, 5, 16, 7, 17, 9, 18, 12, 18, 17, 17, 20, 16, 22, 14, 24, 11, 25, 4, 25, -32768, 3, 15, 11, 15 }
        });

        // An eight-pair top run from 6,3 to 17,2, then the three runs of 'N'.
        glyphs.Add((char)209, new Glyph()
        {
            Width = 22,
            Points = new short[] { 6, 3, 7, 2, 9, 1, 10, 1, 13, 4, 14, 4, 16, 3, 17, 2, -32768, 4, 4, 4, 25, -32768, 4, 4, 18, 25, -32768, 18, 4, 18, 25 }
        });

        // The full 'O' run, followed by a two-pair run from 13,3 to 6,1.
        glyphs.Add((char)210, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, -32768, 13, 3, 6, 1 }
        });

        // The 'O' run, followed by a two-pair run from 9,3 to 16,1.
        glyphs.Add((char)211, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, -32768, 9, 3, 16, 1 }
        });

        // The 'O' run, followed by two runs that meet at 11,1.
        glyphs.Add((char)212, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, -32768, 11, 1, 6, 3, -32768, 11, 1, 16, 3 }
        });

        // An eight-pair top run comes first, followed by the 'O' run.
        glyphs.Add((char)213, new Glyph()
        {
            Width = 22,
            Points = new short[] { 6, 3, 7, 2, 9, 1, 10, 1, 13, 3, 14, 3, 16, 2, 17, 1, -32768, 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4 }
        });

        // The 'O' run, followed by two closed loops at y 1 to 3.
        glyphs.Add((char)214, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, -32768, 7, 1, 6, 2, 7, 3, 8, 2, 7, 1, -32768, 14, 1, 13, 2, 14, 3, 15, 2, 14, 1 }
        });

        // Two two-pair runs that cross between y 14 and y 25, at Width 17.
        glyphs.Add((char)215, new Glyph()
        {
            Width = 17,
            Points = new short[] { 4, 14, 13, 25, -32768, 13, 14, 4, 25 }
        });

        // The 'O' run, followed by a slant from 3,24 to 19,5.
        glyphs.Add((char)216, new Glyph()
        {
            Width = 22,
            Points = new short[] { 9, 4, 7, 5, 5, 7, 4, 9, 3, 12, 3, 17, 4, 20, 5, 22, 7, 24, 9, 25, 13, 25, 15, 24, 17, 22, 18, 20, 19, 17, 19, 12, 18, 9, 17, 7, 15, 5, 13, 4, 9, 4, -32768, 3, 24, 19, 5 }
        });

        // The 'U' run, followed by a two-pair run from 15,3 to 7,1.
        glyphs.Add((char)217, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 19, 5, 22, 7, 24, 10, 25, 12, 25, 15, 24, 17, 22, 18, 19, 18, 4, -32768, 15, 3, 7, 1 }
        });

        // The 'U' run, followed by a two-pair run from 14,1 to 7,3.
        glyphs.Add((char)218, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 19, 5, 22, 7, 24, 10, 25, 12, 25, 15, 24, 17, 22, 18, 19, 18, 4, -32768, 14, 1, 7, 3 }
        });

        // The 'U' run, followed by a three-pair run through 11,1.
        glyphs.Add((char)219, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 19, 5, 22, 7, 24, 10, 25, 12, 25, 15, 24, 17, 22, 18, 19, 18, 4, -32768, 6, 3, 11, 1, 16, 3 }
        });

        // The 'U' run, followed by two closed loops at y 1 to 3.
        glyphs.Add((char)220, new Glyph()
        {
            Width = 22,
            Points = new short[] { 4, 4, 4, 19, 5, 22, 7, 24, 10, 25, 12, 25, 15, 24, 17, 22, 18, 19, 18, 4, -32768, 7, 1, 6, 2, 7, 3, 8, 2, 7, 1, -32768, 15, 1, 14, 2, 15, 3, 16, 2, 15, 1 }
        });

        // The two runs of 'Y', plus a two-pair run from 8,4 to 15,1.
        glyphs.Add((char)221, new Glyph()
        {
            Width = 18,
            Points = new short[] { 1, 4, 9, 14, 9, 25, -32768, 17, 4, 9, 14, -32768, 8, 4, 15, 1 }
        });

        // Three runs: a stem from y 11 to 32, and two runs that meet at 16,20.
        glyphs.Add((char)222, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 11, 4, 32, -32768, 16, 20, 16, 23, 14, 26, 11, 27, 4, 27, -32768, 4, 16, 11, 16, 14, 17, 16, 20 }
        });

        // One run with no separator, from 5,28 to 7,25, passing 7,16 and 12,16 twice.
        glyphs.Add((char)223, new Glyph()
        {
            Width = 22,
            Points = new short[] { 5, 28, 5, 22, 6, 10, 7, 8, 9, 7, 12, 7, 14, 8, 15, 9, 16, 11, 16, 12, 15, 14, 14, 15, 12, 16, 7, 16, 12, 16, 15, 17, 16, 18, 17, 20, 17, 21, 16, 23, 15, 24, 12, 25, 7, 25 }
        });

        // A two-pair run from 6,5 to 12,8, then both 'a' runs. The same top run appears in codes
        // 232, 242 and 249.
        glyphs.Add((char)224, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 5, 12, 8, -32768, 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // A two-pair run from 6,8 to 12,5, then both 'a' runs. Codes 243 and 250 use the same top
        // run.
        glyphs.Add((char)225, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 8, 12, 5, -32768, 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // A three-pair run through 9,5, then both 'a' runs. Codes 234, 244 and 251 share the same
        // top run.
        glyphs.Add((char)226, new Glyph()
        {
            Width = 19,
            Points = new short[] { 5, 8, 9, 5, 13, 8, -32768, 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // An eight-pair top run, then both 'a' runs. Code 241 opens with identical top values.
        glyphs.Add((char)227, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 8, 5, 7, 7, 6, 8, 6, 11, 9, 12, 9, 14, 8, 15, 7, -32768, 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // The two 'a' runs come first, followed by four short runs near y 4 to 6.
        glyphs.Add((char)228, new Glyph()
        {
            Width = 19,
            Points = new short[] { 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, -32768, 13, 6, 14, 5, -32768, 13, 6, 12, 5, 13, 4, 14, 5, -32768, 4, 5, 5, 6, -32768, 4, 5, 5, 4, 6, 5, 5, 6 }
        });

        // A closed run from 7,8 back to 7,8, then both 'a' runs.
        glyphs.Add((char)229, new Glyph()
        {
            Width = 19,
            Points = new short[] { 7, 8, 7, 6, 8, 5, 10, 5, 11, 6, 11, 8, 10, 9, 8, 9, 7, 8, -32768, 15, 11, 15, 25, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Five runs, built from two overlapping bowls and two short joining runs.
        glyphs.Add((char)230, new Glyph()
        {
            Width = 19,
            Points = new short[] { 1, 14, 2, 13, 4, 12, 6, 12, 8, 13, 9, 15, 9, 21, 8, 23, 6, 24, 4, 24, 2, 23, 1, 21, 1, 20, 2, 18, 4, 17, 6, 17, 8, 18, 9, 20, -32768, 9, 15, 10, 13, 12, 12, 14, 12, 16, 13, 17, 15, -32768, 17, 21, 16, 23, 14, 24, 12, 24, 10, 23, 9, 21, -32768, 9, 18, 17, 17, -32768, 17, 15, 17, 17 }
        });

        // A tail run from 9,25 down to y 30, followed by the 'c' run.
        glyphs.Add((char)231, new Glyph()
        {
            Width = 18,
            Points = new short[] { 9, 25, 10, 26, 12, 27, 12, 29, 10, 30, 8, 30, 6, 28, -32768, 15, 14, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // The top run of code 224, followed by the single run of 'e'.
        glyphs.Add((char)232, new Glyph()
        {
            Width = 18,
            Points = new short[] { 6, 5, 12, 8, -32768, 3, 17, 15, 17, 15, 15, 14, 13, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // A two-pair run from 15,5 to 8,8, followed by the 'e' run.
        glyphs.Add((char)233, new Glyph()
        {
            Width = 18,
            Points = new short[] { 15, 5, 8, 8, -32768, 3, 17, 15, 17, 15, 15, 14, 13, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // The three-pair top run of code 226, followed by the 'e' run.
        glyphs.Add((char)234, new Glyph()
        {
            Width = 18,
            Points = new short[] { 5, 8, 9, 5, 13, 8, -32768, 3, 17, 15, 17, 15, 15, 14, 13, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // Two closed loops at y 4 to 6, followed by the 'e' run. Codes 246 and 252 open with the
        // same two loops.
        glyphs.Add((char)235, new Glyph()
        {
            Width = 18,
            Points = new short[] { 6, 4, 5, 5, 6, 6, 7, 5, 6, 4, -32768, 13, 4, 12, 5, 13, 6, 14, 5, 13, 4, -32768, 3, 17, 15, 17, 15, 15, 14, 13, 13, 12, 11, 11, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22 }
        });

        // A short top run, then the stem of 'i' from 4,11 to 4,25, at Width 8.
        glyphs.Add((char)236, new Glyph()
        {
            Width = 8,
            Points = new short[] { 1, 4, 5, 7, -32768, 4, 11, 4, 25 }
        });

        // Same stem as code 236, with the top run from 6,4 to 3,7.
        glyphs.Add((char)237, new Glyph()
        {
            Width = 8,
            Points = new short[] { 6, 4, 3, 7, -32768, 4, 11, 4, 25 }
        });

        // A three-pair top run through 4,5, then the 'i' stem.
        glyphs.Add((char)238, new Glyph()
        {
            Width = 8,
            Points = new short[] { 0, 8, 4, 5, 8, 8, -32768, 4, 11, 4, 25 }
        });

        // Two closed loops, then the 'i' stem. The right loop's first values reach 9, past the
        // Width of 8.
        glyphs.Add((char)239, new Glyph()
        {
            Width = 8,
            Points = new short[] { 1, 4, 0, 5, 1, 6, 2, 5, 1, 4, -32768, 8, 4, 7, 5, 8, 6, 9, 5, 8, 4, -32768, 4, 11, 4, 25 }
        });

        // Four runs, including the full 'o' run as the second.
        glyphs.Add((char)240, new Glyph()
        {
            Width = 19,
            Points = new short[] { 7, 5, 12, 8, -32768, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11, -32768, 12, 8, 14, 10, 15, 12, 16, 17, -32768, 7, 8, 13, 6 }
        });

        // The eight-pair top run of code 227, then both runs of 'n'.
        glyphs.Add((char)241, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 8, 5, 7, 7, 6, 8, 6, 11, 9, 12, 9, 14, 8, 15, 7, -32768, 4, 11, 4, 25, -32768, 4, 15, 7, 12, 9, 11, 12, 11, 14, 12, 15, 15, 15, 25 }
        });

        // The top run of code 224, followed by the 'o' run.
        glyphs.Add((char)242, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 5, 12, 8, -32768, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11 }
        });

        // The top run of code 225, followed by the 'o' run.
        glyphs.Add((char)243, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 8, 12, 5, -32768, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11 }
        });

        // The three-pair top run of code 226, followed by the 'o' run.
        glyphs.Add((char)244, new Glyph()
        {
            Width = 19,
            Points = new short[] { 5, 8, 9, 5, 13, 8, -32768, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11 }
        });

        // The 'o' run comes first, then a four-pair run at y 6 to 7.
        glyphs.Add((char)245, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11, -32768, 5, 7, 8, 6, 11, 7, 14, 6 }
        });

        // The two loops of code 235, followed by the 'o' run.
        glyphs.Add((char)246, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 4, 5, 5, 6, 6, 7, 5, 6, 4, -32768, 13, 4, 12, 5, 13, 6, 14, 5, 13, 4, -32768, 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11 }
        });

        // Two closed loops at x 9 to 11, plus a level run at y 18.
        glyphs.Add((char)247, new Glyph()
        {
            Width = 19,
            Points = new short[] { 10, 12, 9, 13, 10, 14, 11, 13, 10, 12, -32768, 10, 22, 9, 23, 10, 24, 11, 23, 10, 22, -32768, 5, 18, 15, 18 }
        });

        // The 'o' run, followed by a slant from 2,24 to 17,12.
        glyphs.Add((char)248, new Glyph()
        {
            Width = 19,
            Points = new short[] { 8, 11, 6, 12, 4, 14, 3, 17, 3, 19, 4, 22, 6, 24, 8, 25, 11, 25, 13, 24, 15, 22, 16, 19, 16, 17, 15, 14, 13, 12, 11, 11, 8, 11, -32768, 2, 24, 17, 12 }
        });

        // The top run of code 224, followed by both runs of 'u'.
        glyphs.Add((char)249, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 5, 12, 8, -32768, 4, 11, 4, 21, 5, 24, 7, 25, 10, 25, 12, 24, 15, 21, -32768, 15, 11, 15, 25 }
        });

        // The top run of code 225, followed by both runs of 'u'.
        glyphs.Add((char)250, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 8, 12, 5, -32768, 4, 11, 4, 21, 5, 24, 7, 25, 10, 25, 12, 24, 15, 21, -32768, 15, 11, 15, 25 }
        });

        // The three-pair top run of code 226, followed by both runs of 'u'.
        glyphs.Add((char)251, new Glyph()
        {
            Width = 19,
            Points = new short[] { 5, 8, 9, 5, 13, 8, -32768, 4, 11, 4, 21, 5, 24, 7, 25, 10, 25, 12, 24, 15, 21, -32768, 15, 11, 15, 25 }
        });

        // The two loops of code 235, followed by both runs of 'u'.
        glyphs.Add((char)252, new Glyph()
        {
            Width = 19,
            Points = new short[] { 6, 4, 5, 5, 6, 6, 7, 5, 6, 4, -32768, 13, 4, 12, 5, 13, 6, 14, 5, 13, 4, -32768, 4, 11, 4, 21, 5, 24, 7, 25, 10, 25, 12, 24, 15, 21, -32768, 15, 11, 15, 25 }
        });

        // Both runs of 'y', followed by a two-pair run from 5,9 to 12,6.
        glyphs.Add((char)253, new Glyph()
        {
            Width = 16,
            Points = new short[] { 2, 11, 8, 25, -32768, 14, 11, 8, 25, 6, 29, 4, 31, 2, 32, 1, 32, -32768, 5, 9, 12, 6 }
        });

        // Code 254 equals LastChar, making this the final entry in range. It has three runs, with
        // a stem from 4,11 to 4,32.
        glyphs.Add((char)254, new Glyph()
        {
            Width = 19,
            Points = new short[] { 4, 11, 4, 32, -32768, 16, 20, 16, 23, 15, 26, 13, 28, 11, 29, 8, 29, 6, 28, 4, 26, -32768, 4, 17, 6, 15, 8, 14, 11, 14, 13, 15, 15, 17, 16, 20 }
        });



        // Reached only after every Add has succeeded. If any Add throws, neither the local set nor
        // the field receives the dictionary.
        defaultFont.Glyphs = glyphs;
        // Publishes the finished set to the field. Only from this point do LineHeight and GetGlyph
        // have a table to read.
        this.defaultFont = defaultFont;
    }
}
