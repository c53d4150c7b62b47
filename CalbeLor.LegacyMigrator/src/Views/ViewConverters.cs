using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CalbeLor.LegacyMigrator.Views;

/// <summary>Visible for true, a non-blank string, a non-zero number or a non-empty list; "Invert" as parameter flips it.</summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var shown = value switch
        {
            null => false,
            bool b => b,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            long l => l != 0,
            ICollection c => c.Count > 0,
            _ => true,
        };
        if (parameter as string == "Invert")
            shown = !shown;
        return targetType == typeof(bool) ? shown : shown ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>True (or Visible) when an enum value has the name given as parameter; checking a radio button sets that value.</summary>
public sealed class EnumIsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var match = value?.ToString() == parameter as string;
        return targetType == typeof(Visibility) ? match ? Visibility.Visible : Visibility.Collapsed : match;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true && parameter is string name ? Enum.Parse(targetType, name) : Binding.DoNothing;
}

/// <summary>
/// A theme brush for a brush key, a severity or status name, or a health flag; looked up once, so it
/// follows a theme switch on the next refresh of the bound value.
/// </summary>
public sealed class ThemeBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value switch
        {
            true => "SuccessBrush",
            false => "WarningBrush",
            string s when s.EndsWith("Brush", StringComparison.Ordinal) => s,
            _ => value?.ToString() switch
            {
                "Healthy" or "Passed" or "Completed" or "Ready" or "Done" => "SuccessBrush",
                "Warning" or "WRN" or "Stale" or "Pending" or "PartiallyCompleted" or "Paused" or "Partial" or "Review" or "Stopped" => "WarningBrush",
                "Critical" or "Error" or "ERR" or "Blocked" or "Failed" or "Cancelled" => "DangerBrush",
                "Skipped" => "MutedTextBrush",
                _ => "AccentBrush",
            },
        };
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
