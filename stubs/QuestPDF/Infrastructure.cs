// Stand-in for QuestPDF (written from the callers, not from QuestPDF's source).
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Point }

public enum ImageScaling { FitArea }

public enum FontWeight { Normal = 400, Bold = 700 }

/// <summary>A slot that takes one child; filled through the extension methods of QuestPDF.Fluent.</summary>
public interface IContainer { }

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>A colour as "#RRGGBB" (or "#AARRGGBB", "#RGB"); strings convert to it.</summary>
public readonly struct Color
{
    private Color(string hex) => Hex = hex;
    internal string Hex { get; }
    public static implicit operator Color(string hex) => new(hex);
}

/// <summary>An immutable text style; each call returns a changed copy. Unset fields inherit.</summary>
public sealed class TextStyle
{
    internal float? Size { get; private init; }
    internal string? Family { get; private init; }
    internal string? ColorHex { get; private init; }
    internal FontWeight? Weight { get; private init; }
    internal bool? IsItalic { get; private init; }

    public static TextStyle Default { get; } = new();

    public TextStyle FontSize(float size) => With(new TextStyle { Size = size });
    public TextStyle FontFamily(string family) => With(new TextStyle { Family = family });
    public TextStyle FontColor(Color color) => With(new TextStyle { ColorHex = color.Hex });
    public TextStyle Bold() => With(new TextStyle { Weight = Infrastructure.FontWeight.Bold });

    internal TextStyle WithWeight(FontWeight w) => With(new TextStyle { Weight = w });
    internal TextStyle WithItalic() => With(new TextStyle { IsItalic = true });

    /// <summary>Fields set in <paramref name="o"/> win over this style's.</summary>
    internal TextStyle With(TextStyle o) => new()
    {
        Size = o.Size ?? Size,
        Family = o.Family ?? Family,
        ColorHex = o.ColorHex ?? ColorHex,
        Weight = o.Weight ?? Weight,
        IsItalic = o.IsItalic ?? IsItalic,
    };
}
