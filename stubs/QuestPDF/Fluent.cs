// Stand-in for QuestPDF (written from the callers, not from QuestPDF's source).
using QuestPDF.Elements.Table;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();
    private Document() { }

    /// <summary>
    /// No license setting is checked here, whereas QuestPDF throws when a document is generated
    /// with no license configured.
    /// </summary>
    public static Document Create(Action<IDocumentContainer> handler)
    {
        var doc = new Document();
        handler(new DocumentContainer(doc));
        return doc;
    }

    /// <summary>Lays out every page and returns the PDF file's bytes.</summary>
    public byte[] GeneratePdf() => PdfRenderer.Render(_pages);

    public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, GeneratePdf());

    private sealed class DocumentContainer(Document doc) : IDocumentContainer
    {
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            doc._pages.Add(page);
        }
    }
}

/// <summary>One page layout: size, margins, default style, header, content, footer.</summary>
public sealed class PageDescriptor
{
    internal float Width = 595.4f, Height = 842f, MarginLeft, MarginTop, MarginRight, MarginBottom;
    internal TextStyle BaseStyle = TextStyle.Default;
    internal readonly Box HeaderBox = new(), ContentBox = new(), FooterBox = new();

    public void Size(PageSize size) { Width = size.Width; Height = size.Height; }
    /// <summary>
    /// The unit is ignored here and the numbers are taken as points; QuestPDF converts them from
    /// the given unit.
    /// </summary>
    public void Size(float width, float height, Unit unit) { Width = width; Height = height; }
    public void Margin(float value) { MarginVertical(value); MarginHorizontal(value); }
    public void MarginVertical(float value) => MarginTop = MarginBottom = value;
    public void MarginHorizontal(float value) => MarginLeft = MarginRight = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => BaseStyle = handler(TextStyle.Default);
    public IContainer Header() => HeaderBox;
    public IContainer Content() => ContentBox;
    public IContainer Footer() => FooterBox;
}

/// <summary>Items stacked top to bottom.</summary>
public sealed class ColumnDescriptor
{
    internal readonly List<Box> Items = new();
    internal float Gap;

    public IContainer Item() { var box = new Box(); Items.Add(box); return box; }
    public void Spacing(float value) => Gap = value;
}

/// <summary>Items side by side: relative (share of the rest), constant (points) or auto (content width).</summary>
public sealed class RowDescriptor
{
    internal readonly List<(char Kind, float Size, Box Box)> Items = new();

    public IContainer RelativeItem(float size = 1) => Add('R', size);
    public IContainer ConstantItem(float size) => Add('C', size);
    public IContainer AutoItem() => Add('A', 0);

    private Box Add(char kind, float size) { var box = new Box(); Items.Add((kind, size, box)); return box; }
}

/// <summary>Cells fill the columns left to right, row after row; the header repeats on each page.</summary>
public sealed class TableDescriptor
{
    internal readonly List<(bool Relative, float Size)> Columns = new();
    internal readonly List<Box> HeaderCells = new(), Cells = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Columns));
    public void Header(Action<TableCellDescriptor> handler) => handler(new(HeaderCells));
    public ITableCellContainer Cell() { var box = new Box(); Cells.Add(box); return box; }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<(bool Relative, float Size)> _columns;
    internal TableColumnsDefinitionDescriptor(List<(bool, float)> columns) => _columns = columns;

    public void RelativeColumn(float size = 1) => _columns.Add((true, size));
    public void ConstantColumn(float size) => _columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Box> _cells;
    internal TableCellDescriptor(List<Box> cells) => _cells = cells;

    public ITableCellContainer Cell() { var box = new Box(); _cells.Add(box); return box; }
}

/// <summary>A paragraph made of spans.</summary>
public sealed class TextDescriptor
{
    internal readonly List<TextSpanDescriptor> Spans = new();
    internal HAlign? Align;

    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(SpanKind.Text, text));
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor(SpanKind.PageNumber, null));
    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor(SpanKind.TotalPages, null));

    internal T Add<T>(T span) where T : TextSpanDescriptor { Spans.Add(span); return span; }
}

internal enum SpanKind { Text, PageNumber, TotalPages }

/// <summary>One span of text and its style.</summary>
public class TextSpanDescriptor
{
    internal readonly SpanKind Kind;
    internal readonly string? Content;
    internal TextStyle Current = TextStyle.Default;

    internal TextSpanDescriptor(SpanKind kind, string? content) { Kind = kind; Content = content; }
}

/// <summary>The single span of Text(string); it also aligns its paragraph.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextDescriptor _text;
    internal TextBlockDescriptor(TextDescriptor text, string? content) : base(SpanKind.Text, content) => _text = text;

    public TextBlockDescriptor AlignRight() { _text.Align = HAlign.Right; return this; }
}

/// <summary>Span styling; each call keeps the descriptor's own type.</summary>
public static class TextSpanDescriptorExtensions
{
    private static T Set<T>(T span, TextStyle style) where T : TextSpanDescriptor { span.Current = style; return span; }

    public static T FontSize<T>(this T span, float size) where T : TextSpanDescriptor => Set(span, span.Current.FontSize(size));
    public static T FontColor<T>(this T span, Color color) where T : TextSpanDescriptor => Set(span, span.Current.FontColor(color));
    public static T Bold<T>(this T span) where T : TextSpanDescriptor => Set(span, span.Current.Bold());
    /// <summary>
    /// Gives full bold here; QuestPDF sets the semi-bold weight, 600.
    /// </summary>
    public static T SemiBold<T>(this T span) where T : TextSpanDescriptor => Set(span, span.Current.Bold());
    public static T Weight<T>(this T span, FontWeight weight) where T : TextSpanDescriptor => Set(span, span.Current.WithWeight(weight));
    public static T Italic<T>(this T span) where T : TextSpanDescriptor => Set(span, span.Current.WithItalic());
    public static T Style<T>(this T span, TextStyle style) where T : TextSpanDescriptor => Set(span, span.Current.With(style));
}

/// <summary>A horizontal rule across the available width.</summary>
public sealed class LineDescriptor
{
    internal readonly float Thickness;
    internal string ColorHex = Colors.Black;
    internal LineDescriptor(float thickness) => Thickness = thickness;

    public void LineColor(Color color) => ColorHex = color.Hex;
}

/// <summary>Decorations, layouts and content placed into a container.</summary>
public static class ContainerExtensions
{
    /// <summary>
    /// Wrap and Put replace any child the box already had, whereas QuestPDF throws when a
    /// single-child container gets a second child.
    /// </summary>
    private static Box Wrap(IContainer container, Action<Box> set)
    {
        var box = new Box();
        ((Box)container).Child = box;
        set(box);
        return box;
    }

    private static T Put<T>(IContainer container, T content) where T : class
    {
        ((Box)container).Child = content;
        return content;
    }

    public static IContainer Padding(this IContainer c, float value) => Wrap(c, b => b.PadL = b.PadT = b.PadR = b.PadB = value);
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, b => b.PadT = value);
    public static IContainer PaddingBottom(this IContainer c, float value) => Wrap(c, b => b.PadB = value);
    public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, b => b.PadT = b.PadB = value);
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Wrap(c, b => b.PadL = b.PadR = value);

    public static IContainer Background(this IContainer c, Color color) => Wrap(c, b => b.Background = color.Hex);
    public static IContainer Border(this IContainer c, float value) => Wrap(c, b => b.BorderL = b.BorderT = b.BorderR = b.BorderB = value);
    public static IContainer BorderTop(this IContainer c, float value) => Wrap(c, b => b.BorderT = value);
    public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, b => b.BorderB = value);

    /// <summary>Colours the border set by the preceding Border call.</summary>
    public static IContainer BorderColor(this IContainer c, Color color) { ((Box)c).BorderColor = color.Hex; return c; }

    /// <summary>Corners are drawn square.</summary>
    public static IContainer CornerRadius(this IContainer c, float radius) => c;

    public static IContainer AlignLeft(this IContainer c) => Wrap(c, b => b.Align = HAlign.Left);
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, b => b.Align = HAlign.Center);
    public static IContainer AlignRight(this IContainer c) => Wrap(c, b => b.Align = HAlign.Right);

    /// <summary>Vertical centring is not done: content stays at the top.</summary>
    public static IContainer AlignMiddle(this IContainer c) => c;

    public static IContainer Height(this IContainer c, float value) => Wrap(c, b => b.FixedHeight = value);

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(Put(c, new ColumnDescriptor()));
    public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(Put(c, new RowDescriptor()));
    public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(Put(c, new TableDescriptor()));

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var t = Put(c, new TextDescriptor());
        return t.Add(new TextBlockDescriptor(t, text));
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler) => handler(Put(c, new TextDescriptor()));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => Put(c, new LineDescriptor(thickness));

    /// <summary>Draws the image file scaled to fit the area, keeping its proportions.</summary>
    public static void Image(this IContainer c, string filePath, ImageScaling scaling) => Put(c, new ImageElement(filePath));

    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, int columns) { ((Box)c).ColumnSpan = columns; return c; }
}
