// Stand-in for QuestPDF (written from the callers, not from QuestPDF's source).
namespace QuestPDF;

/// <summary>Global settings; the licence type is only recorded.</summary>
public static class Settings
{
    public static Infrastructure.LicenseType? License { get; set; }
}
