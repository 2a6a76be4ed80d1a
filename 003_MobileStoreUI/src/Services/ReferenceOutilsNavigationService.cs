namespace MobileStore.UI.Services;

/// <summary>Instance unique, passée au dialogue d'ajustement de stock.</summary>
public class ReferenceOutilsNavigationService
{
    public static ReferenceOutilsNavigationService Instance { get; } = new();
}
