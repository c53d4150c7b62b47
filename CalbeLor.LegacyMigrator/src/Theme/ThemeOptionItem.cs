using CommunityToolkit.Mvvm.ComponentModel;

namespace CalbeLor.LegacyMigrator.Theme;

/// <summary>One entry of the theme picker; IsSelected marks the stored preference.</summary>
public sealed partial class ThemeOptionItem(ThemePreference preference, string glyph, string title, string subtitle) : ObservableObject
{
    public ThemePreference Preference { get; } = preference;
    public string Glyph { get; } = glyph;
    public string Title { get; } = title;
    public string Subtitle { get; } = subtitle;

    [ObservableProperty]
    private bool _isSelected;
}
