/*
 * Base for pages: a title and glyph fixed at construction, plus an observable badge text that
 * starts empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalbeLor.LegacyMigrator.ViewModels;

public abstract partial class PageViewModel : ObservableObject
{
    protected PageViewModel(string title, string glyph)
    {
        Title = title;
        Glyph = glyph;
        _badge = string.Empty;
    }

    public string Title { get; }

    public string Glyph { get; }

    [ObservableProperty]
    private string _badge;
}
