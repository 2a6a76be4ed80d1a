// Stand-in for QuestPDF (written from the callers, not from QuestPDF's source).
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements.Table;

/// <summary>A table cell; the container extensions apply to it.</summary>
public interface ITableCellContainer : IContainer { }
