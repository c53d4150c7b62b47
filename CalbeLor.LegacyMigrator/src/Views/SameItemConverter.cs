using System.Globalization;
using System.Windows.Data;

namespace CalbeLor.LegacyMigrator.Views;

/// <summary>True when both bound values are the same object (the navigation entry of the open page).</summary>
public sealed class SameItemConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Length == 2 && ReferenceEquals(values[0], values[1]);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
