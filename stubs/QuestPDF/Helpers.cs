// Stand-in for QuestPDF (written from the callers, not from QuestPDF's source).
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    public PageSize(float width, float height) { Width = width; Height = height; }
    public float Width { get; }
    public float Height { get; }
    /// <summary>
    /// Always puts the longer side across, so an already landscape size stays landscape; QuestPDF
    /// swaps the two sides.
    /// </summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}

/// <summary>The named colours the callers use (Material palette values).</summary>
public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Lighten5 = "#FAFAFA";
        public const string Lighten3 = "#EEEEEE";
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
    }

    public static class Red
    {
        public const string Lighten5 = "#FFEBEE";
        public const string Lighten4 = "#FFCDD2";
        public const string Medium = "#F44336";
        public const string Darken1 = "#E53935";
        public const string Darken2 = "#D32F2F";
    }

    public static class Green
    {
        public const string Lighten5 = "#E8F5E9";
        public const string Darken1 = "#43A047";
        public const string Darken2 = "#388E3C";
    }
}
