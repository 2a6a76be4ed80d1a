namespace MobileStore.UI.Services;

public class ReferenceOutilsNavigationService { }
