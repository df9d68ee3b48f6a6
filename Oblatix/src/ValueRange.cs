/*
 * Converts a start/end pair to and from one space-separated string, with a fixed marker text
 * standing for an inactive range, so Parse reads back what Format writes.
 */
using System;

#nullable disable

record DateFilterOptions(bool Enabled, DateOnly? Date, int? Count);

record ValueRange(RangeKind Kind, string Start, string End)
{
    public string Start { get; } = Start?.Trim();

    public string End { get; } = End?.Trim();

    public static ValueRange Create(string start, string end)
    {
        return new ValueRange(RangeKind.Assigned, start, end);
    }

    public string Format()
    {
        if (Kind is RangeKind.None)
        {
            return "inactive ManicTime";
        }

        // An assigned range missing either end formats as empty; for example, Start "9" with End
        // null gives "".
        if (Kind is RangeKind.Assigned &&
            !string.IsNullOrEmpty(Start) &&
            !string.IsNullOrEmpty(End))
        {
            return $"{Start} {End}";
        }

        return string.Empty;
    }

    public static ValueRange Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text == "inactive ManicTime")
        {
            return new ValueRange(RangeKind.None, null, null);
        }

        // Splitting on every space turns "9 17" into "9" and "17"; any further parts are ignored.
        var parts = text.Split(' ', StringSplitOptions.None);
        return new ValueRange(RangeKind.Assigned, parts[0], parts[1]);
    }

    public static readonly ValueRange Empty = new(RangeKind.None, null, null);
}
