/*
 * Describes one part of a name template: its kind, an optional length, a literal and a text value.
 * ShortenToFit reads the kind, length and literal to build each part.
 */
using Access;

namespace Advisor;

public sealed class Segment
{
    private readonly SegmentKind kind;

    private readonly int? length;

    private readonly string literal;

    private readonly string text;

    public SegmentKind Kind()
    {
        return kind;
    }

    public int? Length()
    {
        return length;
    }

    public string Literal
    {
        get
        {
            return literal;
        }
    }

    public string Text()
    {
        return text;
    }

    public Segment(SegmentKind kind, int? length, string litteral, string text)
    {
        this.kind = kind;
        this.length = length;
        literal = litteral;
        this.text = text;
    }

    /// <summary>
    /// True only for a primary or secondary segment whose length is 1. A missing length counts as
    /// 0, so such a segment gives false.
    /// </summary>
    public bool IsSingleChar()
    {
        if (Kind() == SegmentKind.Primary || Kind() == SegmentKind.Secondary)
        {
            return Length().GetValueOrDefault() == 1;
        }
        return false;
    }

    /// <summary>
    /// A literal segment has no length and stores the same value as both literal and text.
    /// </summary>
    public static Segment FromLiteral(string value)
    {
        return new Segment(SegmentKind.Literal, null, value, value);
    }
}
