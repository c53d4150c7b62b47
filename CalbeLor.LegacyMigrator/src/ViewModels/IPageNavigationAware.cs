namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>
/// Optional hook for pages that need navigation completion callbacks
/// (for example, scroll-position restoration).
/// </summary>
public interface IPageNavigationAware
{
    /// <summary>Called after navigation to the page has finished.</summary>
    void OnNavigatedTo();
}
