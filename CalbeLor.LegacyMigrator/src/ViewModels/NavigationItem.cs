/*
 * Entries for a navigation list: a common base type with two kinds, a section heading and a page
 * link.
 */
namespace CalbeLor.LegacyMigrator.ViewModels;

public abstract class NavigationItem
{
}

public sealed class NavSectionItem(string title) : NavigationItem
{
    public string Title { get; } = title;
}

public sealed class NavPageItem(PageViewModel page) : NavigationItem
{
    public PageViewModel Page { get; } = page;
}
