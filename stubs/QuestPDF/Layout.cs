// Stand-in for QuestPDF (written from the callers, not from QuestPDF's source).
// Simple layout: content flows down the page in document order; rows, table rows and other
// decorated blocks are kept whole and move to the next page when they do not fit.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Elements.Table;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF;

internal enum HAlign { Left, Center, Right }

/// <summary>The container node behind IContainer: one child plus its decoration.</summary>
internal sealed class Box : ITableCellContainer
{
    public object? Child;
    public float PadL, PadT, PadR, PadB, BorderL, BorderT, BorderR, BorderB;
    public string? Background;
    public string BorderColor = "#000000";
    public HAlign? Align;
    public float? FixedHeight;
    public int ColumnSpan = 1;

    public bool Decorated => Background != null || BorderL + BorderT + BorderR + BorderB > 0 || FixedHeight != null;
}

internal sealed record ImageElement(string Path);

internal enum OpKind { Rect, Text, Image }

/// <summary>One drawing step, relative to its block's top-left corner.</summary>
internal readonly record struct Op(OpKind Kind, double X, double Y, double W, double H, string? Color, string? Str = null, object? Res = null);

/// <summary>Laid-out content of known height.</summary>
internal sealed class Block
{
    public double H, Dx;
    public bool Spacer;
    public List<Block>? Header; // table header rows to repeat when this row starts a page
    public readonly List<Op> Ops = new();

    public void Put(Block b, double dx, double dy)
    {
        foreach (var o in b.Ops) Ops.Add(o with { X = o.X + dx + b.Dx, Y = o.Y + dy });
    }
}

/// <summary>Families missing on this machine (Arial under Linux) fall back to an installed sans face.</summary>
internal sealed class SansFallbackResolver : PdfSharpCore.Utils.FontResolver
{
    private static readonly string[] Fallbacks = { "Liberation Sans", "DejaVu Sans", "Nimbus Sans", "FreeSans" };

    public SansFallbackResolver() => NullIfFontNotFound = true;

    public override FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var info = base.ResolveTypeface(familyName, isBold, isItalic);
        foreach (var f in Fallbacks) info ??= base.ResolveTypeface(f, isBold, isItalic);
        return info ?? new PdfSharpCore.Utils.FontResolver().ResolveTypeface(familyName, isBold, isItalic);
    }

    public static void Install()
    {
        try { if (GlobalFontSettings.FontResolver is not SansFallbackResolver) GlobalFontSettings.FontResolver = new SansFallbackResolver(); }
        catch (InvalidOperationException) { } // a resolver was already fixed: keep it
    }
}

internal sealed class Layout
{
    private readonly XGraphics _measure = XGraphics.CreateMeasureContext(new XSize(4000, 4000), XGraphicsUnit.Point, XPageDirection.Downwards);
    private readonly Dictionary<(string, double, XFontStyle), XFont> _fonts = new();
    private readonly Dictionary<string, XImage?> _images = new();
    private static readonly Regex Words = new(@"\s*\S+\s*");

    public TextStyle BaseStyle = TextStyle.Default;
    public int Page, Total;

    /// <summary>Lays out an element as one block of width w; the block is at least minH high.</summary>
    public Block Measure(object? e, double w, HAlign a, double minH = 0)
    {
        var b = e switch
        {
            Box box => MeasureBox(box, w, a, minH),
            TextDescriptor t => MeasureText(t, w, t.Align ?? a),
            ColumnDescriptor c => Stack(ColumnPieces(c, w, a, double.MaxValue)),
            RowDescriptor r => MeasureRow(r, w, a),
            TableDescriptor t => Stack(TablePieces(t, w)),
            LineDescriptor l => Rect(0, 0, w, l.Thickness, l.ColorHex),
            ImageElement i => MeasureImage(i, w, a, minH),
            _ => new Block(),
        };
        if (b.H < minH) b.H = minH;
        return b;
    }

    /// <summary>Lays out an element as blocks that may go on different pages.</summary>
    public List<Block> Pieces(object? e, double w, HAlign a, double cap)
    {
        switch (e)
        {
            case ColumnDescriptor c:
                return ColumnPieces(c, w, a, cap);
            case TableDescriptor t:
                return TablePieces(t, w);
            // Padding only, or a decorated box too tall for a page (its decoration is then dropped).
            case Box b when !b.Decorated || (b.FixedHeight == null && Measure(b, w, a).H > cap):
                // Once a decorated box is taller than a page, its background and borders are
                // dropped here. QuestPDF draws the decoration on every page the element spans.
                var list = new List<Block>();
                if (b.PadT > 0) list.Add(new Block { H = b.PadT, Spacer = true });
                foreach (var p in Pieces(b.Child, Math.Max(1, w - b.PadL - b.PadR), b.Align ?? a, cap))
                {
                    p.Dx += b.PadL;
                    list.Add(p);
                }
                if (b.PadB > 0) list.Add(new Block { H = b.PadB, Spacer = true });
                return list;
            default:
                return new List<Block> { Measure(e, w, a) };
        }
    }

    private static Block Stack(List<Block> pieces)
    {
        var b = new Block();
        foreach (var p in pieces) { b.Put(p, 0, b.H); b.H += p.H; }
        return b;
    }

    private static Block Rect(double x, double y, double w, double h, string color)
    {
        var b = new Block { H = h };
        b.Ops.Add(new Op(OpKind.Rect, x, y, w, h, color));
        return b;
    }

    private Block MeasureBox(Box b, double w, HAlign a, double minH)
    {
        double pv = b.PadT + b.PadB;
        double inner = Math.Max(0, (b.FixedHeight ?? minH) - pv);
        var child = Measure(b.Child, Math.Max(1, w - b.PadL - b.PadR), b.Align ?? a, inner);
        var blk = new Block { H = b.FixedHeight ?? Math.Max(minH, child.H + pv) };
        if (b.Background != null) blk.Ops.Add(new Op(OpKind.Rect, 0, 0, w, blk.H, b.Background));
        blk.Put(child, b.PadL, b.PadT);
        if (b.BorderT > 0) blk.Ops.Add(new Op(OpKind.Rect, 0, 0, w, b.BorderT, b.BorderColor));
        if (b.BorderB > 0) blk.Ops.Add(new Op(OpKind.Rect, 0, blk.H - b.BorderB, w, b.BorderB, b.BorderColor));
        if (b.BorderL > 0) blk.Ops.Add(new Op(OpKind.Rect, 0, 0, b.BorderL, blk.H, b.BorderColor));
        if (b.BorderR > 0) blk.Ops.Add(new Op(OpKind.Rect, w - b.BorderR, 0, b.BorderR, blk.H, b.BorderColor));
        return blk;
    }

    private List<Block> ColumnPieces(ColumnDescriptor c, double w, HAlign a, double cap)
    {
        var list = new List<Block>();
        for (int i = 0; i < c.Items.Count; i++)
        {
            if (i > 0 && c.Gap > 0) list.Add(new Block { H = c.Gap, Spacer = true });
            list.AddRange(Pieces(c.Items[i], w, a, cap));
        }
        return list;
    }

    /// <summary>Lays out cells side by side at the given x offsets and widths, all as high as the tallest.</summary>
    private Block SideBySide(List<(Box Box, double X, double W)> cells, HAlign a)
    {
        var blocks = cells.Select(c => Measure(c.Box, c.W, a)).ToList();
        var row = new Block { H = blocks.Count == 0 ? 0 : blocks.Max(b => b.H) };
        for (int i = 0; i < cells.Count; i++)
        {
            var b = blocks[i].H < row.H ? Measure(cells[i].Box, cells[i].W, a, row.H) : blocks[i];
            row.Put(b, cells[i].X, 0);
        }
        return row;
    }

    private Block MeasureRow(RowDescriptor r, double w, HAlign a)
    {
        // Auto items take only their text width here and other content gets 0; QuestPDF measures
        // any content for an auto item.
        var widths = r.Items.Select(i => i.Kind == 'C' ? i.Size : i.Kind == 'A' ? Natural(i.Box) : 0).ToList();
        double rest = Math.Max(0, w - widths.Sum());
        double rel = r.Items.Where(i => i.Kind == 'R').Sum(i => i.Size);
        var cells = new List<(Box, double, double)>();
        double x = 0;
        for (int i = 0; i < r.Items.Count; i++)
        {
            double cw = r.Items[i].Kind == 'R' ? (rel > 0 ? rest * r.Items[i].Size / rel : 0) : widths[i];
            cells.Add((r.Items[i].Box, x, cw));
            x += cw;
        }
        return SideBySide(cells, a);
    }

    /// <summary>Header rows, then body rows; each body row knows the header to repeat.</summary>
    private List<Block> TablePieces(TableDescriptor t, double w)
    {
        var cols = t.Columns.Count > 0 ? t.Columns : new() { (true, 1f) };
        double fixedW = cols.Where(c => !c.Relative).Sum(c => c.Size);
        double rel = cols.Where(c => c.Relative).Sum(c => c.Size);
        var widths = cols.Select(c => c.Relative ? (rel > 0 ? Math.Max(0, w - fixedW) * c.Size / rel : 0) : c.Size).ToArray();
        var header = TableRows(t.HeaderCells, widths);
        var body = TableRows(t.Cells, widths);
        if (header.Count > 0) foreach (var r in body) r.Header = header;
        return header.Concat(body).ToList();
    }

    private List<Block> TableRows(List<Box> cells, double[] widths)
    {
        var rows = new List<Block>();
        int i = 0;
        while (i < cells.Count)
        {
            var placed = new List<(Box, double, double)>();
            int col = 0;
            double x = 0;
            while (i < cells.Count && col < widths.Length)
            {
                int span = Math.Max(1, Math.Min(cells[i].ColumnSpan, widths.Length - col));
                double cw = widths.Skip(col).Take(span).Sum();
                placed.Add((cells[i], x, cw));
                x += cw;
                col += span;
                i++;
            }
            rows.Add(SideBySide(placed, HAlign.Left));
        }
        return rows;
    }

    /// <summary>Width an item needs without wrapping (text only; other content needs none).</summary>
    private double Natural(object? e) => e switch
    {
        Box b => Natural(b.Child) + b.PadL + b.PadR,
        TextDescriptor t => t.Spans.Sum(s => Width(SpanText(s).Replace('\n', ' '), Font(BaseStyle.With(s.Current)))) + 0.5,
        _ => 0,
    };

    private string SpanText(TextSpanDescriptor s) => s.Kind switch
    {
        SpanKind.PageNumber => Page.ToString(),
        SpanKind.TotalPages => Total.ToString(),
        _ => (s.Content ?? "").Replace("\r\n", "\n"),
    };

    private sealed class Line
    {
        public readonly List<(string S, XFont F, string C, double X)> Runs = new();
        public double H, W;
    }

    /// <summary>Wraps the spans' words into lines of width w and aligns each line.</summary>
    private Block MeasureText(TextDescriptor t, double w, HAlign a)
    {
        var lines = new List<Line> { new() };
        foreach (var span in t.Spans)
        {
            var style = BaseStyle.With(span.Current);
            var font = Font(style);
            string color = style.ColorHex ?? "#000000";
            double lh = font.GetHeight();
            var parts = SpanText(span).Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0) lines.Add(new Line());
                lines[^1].H = Math.Max(lines[^1].H, lh);
                foreach (Match m in Words.Matches(parts[p]))
                {
                    string word = m.Value;
                    var line = lines[^1];
                    double fit = Width(word.TrimEnd(), font);
                    if (line.Runs.Count > 0 && line.W + fit > w)
                    {
                        line = new Line { H = lh };
                        lines.Add(line);
                    }
                    // A word wider than the whole line is cut where it overflows.
                    while (fit > w && word.Length > 1)
                    {
                        int n = 1;
                        while (n < word.Length && Width(word.Substring(0, n + 1), font) <= w) n++;
                        line.Runs.Add((word.Substring(0, n), font, color, line.W));
                        word = word.Substring(n);
                        fit = Width(word.TrimEnd(), font);
                        line = new Line { H = lh };
                        lines.Add(line);
                    }
                    line.Runs.Add((word, font, color, line.W));
                    line.H = Math.Max(line.H, lh);
                    line.W += Width(word, font);
                }
            }
        }

        var blk = new Block();
        foreach (var line in lines)
        {
            if (line.Runs.Count > 0)
            {
                var last = line.Runs[^1];
                double used = last.X + Width(last.S.TrimEnd(), last.F);
                double off = Math.Max(0, a == HAlign.Right ? w - used : a == HAlign.Center ? (w - used) / 2 : 0);
                foreach (var r in line.Runs)
                    if (r.S.Trim().Length > 0)
                        blk.Ops.Add(new Op(OpKind.Text, off + r.X, blk.H + line.H - r.F.GetHeight(), 0, 0, r.C, r.S.TrimEnd(), r.F));
            }
            blk.H += line.H;
        }
        return blk;
    }

    private Block MeasureImage(ImageElement i, double w, HAlign a, double boxH)
    {
        if (!_images.TryGetValue(i.Path, out var img))
        {
            // A missing or unreadable image leaves empty space here, whereas QuestPDF throws when
            // the image file cannot be loaded.
            try { img = XImage.FromFile(i.Path); } catch { img = null; }
            _images[i.Path] = img;
        }
        if (img == null || img.PointWidth <= 0 || img.PointHeight <= 0) return new Block();
        double h = boxH > 0 ? boxH : Math.Min(img.PointHeight, w * img.PointHeight / img.PointWidth);
        double scale = Math.Min(w / img.PointWidth, h / img.PointHeight);
        double dw = img.PointWidth * scale, dh = img.PointHeight * scale;
        double x = a == HAlign.Right ? w - dw : a == HAlign.Center ? (w - dw) / 2 : 0;
        var blk = new Block { H = h };
        blk.Ops.Add(new Op(OpKind.Image, x, (h - dh) / 2, dw, dh, null, null, img));
        return blk;
    }

    private double Width(string s, XFont f) => s.Length == 0 ? 0 : _measure.MeasureString(s, f).Width;

    private XFont Font(TextStyle s)
    {
        var style = (s.Weight >= FontWeight.Bold, s.IsItalic == true) switch
        {
            (true, true) => XFontStyle.BoldItalic,
            (true, false) => XFontStyle.Bold,
            (false, true) => XFontStyle.Italic,
            _ => XFontStyle.Regular,
        };
        var key = (s.Family ?? "Arial", (double)(s.Size ?? 12), style);
        if (!_fonts.TryGetValue(key, out var font))
            _fonts[key] = font = new XFont(key.Item1, key.Item2, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }
}

/// <summary>Paginates each page layout and draws it with PdfSharpCore.</summary>
internal static class PdfRenderer
{
    public static byte[] Render(List<PageDescriptor> layouts)
    {
        SansFallbackResolver.Install();
        var lay = new Layout();
        var pages = new List<(PageDescriptor P, List<(Block B, double Y)> Items)>();
        foreach (var p in layouts)
        {
            lay.BaseStyle = p.BaseStyle;
            lay.Page = lay.Total = 999;
            double w = p.Width - p.MarginLeft - p.MarginRight;
            double cap = p.Height - p.MarginTop - p.MarginBottom
                         - lay.Measure(p.HeaderBox, w, HAlign.Left).H - lay.Measure(p.FooterBox, w, HAlign.Left).H;
            cap = Math.Max(cap, 20);
            var cur = new List<(Block, double)>();
            double y = 0;
            foreach (var piece in lay.Pieces(p.ContentBox, w, HAlign.Left, cap))
            {
                // A piece taller than the whole page still goes onto a page of its own and runs
                // past the bottom margin. QuestPDF throws a layout exception for content that can
                // never fit.
                if (y + piece.H > cap + 0.01 && cur.Any(c => !c.Item1.Spacer))
                {
                    pages.Add((p, cur));
                    cur = new();
                    y = 0;
                    if (piece.Spacer) continue;
                    foreach (var h in piece.Header ?? new()) { cur.Add((h, y)); y += h.H; }
                }
                cur.Add((piece, y));
                y += piece.H;
            }
            pages.Add((p, cur));
        }

        var doc = new PdfDocument();
        for (int i = 0; i < pages.Count; i++)
        {
            var (p, items) = pages[i];
            lay.BaseStyle = p.BaseStyle;
            lay.Page = i + 1;
            lay.Total = pages.Count;
            double w = p.Width - p.MarginLeft - p.MarginRight;
            var header = lay.Measure(p.HeaderBox, w, HAlign.Left);
            var footer = lay.Measure(p.FooterBox, w, HAlign.Left);
            var page = doc.AddPage();
            page.Width = p.Width;
            page.Height = p.Height;
            using var g = XGraphics.FromPdfPage(page);
            Draw(g, header, p.MarginLeft, p.MarginTop);
            foreach (var (b, y) in items) Draw(g, b, p.MarginLeft, p.MarginTop + header.H + y);
            Draw(g, footer, p.MarginLeft, p.Height - p.MarginBottom - footer.H);
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private static void Draw(XGraphics g, Block b, double x, double y)
    {
        foreach (var o in b.Ops)
        {
            double ox = x + b.Dx + o.X, oy = y + o.Y;
            switch (o.Kind)
            {
                case OpKind.Rect: g.DrawRectangle(new XSolidBrush(ParseColor(o.Color)), ox, oy, o.W, o.H); break;
                case OpKind.Text: g.DrawString(o.Str, (XFont)o.Res!, new XSolidBrush(ParseColor(o.Color)), ox, oy, XStringFormats.TopLeft); break;
                case OpKind.Image: g.DrawImage((XImage)o.Res!, ox, oy, o.W, o.H); break;
            }
        }
    }

    /// <summary>"#RGB", "#RRGGBB" or "#AARRGGBB"; anything else is black.</summary>
    private static XColor ParseColor(string? hex)
    {
        // A malformed colour silently becomes black here; QuestPDF rejects an invalid hex colour
        // with an exception.
        var s = (hex ?? "").TrimStart('#');
        if (s.Length == 3) s = string.Concat(s.Select(ch => $"{ch}{ch}"));
        if (s.Length == 6) s = "FF" + s;
        return s.Length == 8 && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 0xFF), (int)(v >> 8 & 0xFF), (int)(v & 0xFF))
            : XColor.FromArgb(255, 0, 0, 0);
    }
}
