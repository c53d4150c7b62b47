using System.Globalization;

namespace CalbeLorShared.Numerics;

/// <summary>Converts a legacy cell of any numeric or text type to a decimal; unreadable values give 0.</summary>
public static class LegacyDecimalConversion
{
    public static decimal FromObject(object? value, IFormatProvider provider) => value switch
    {
        null or DBNull => 0m,
        decimal d => d,
        double d => double.IsFinite(d) ? (decimal)d : 0m,
        float f => float.IsFinite(f) ? (decimal)f : 0m,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Any, provider, out decimal parsed) ? parsed : 0m,
        bool b => b ? 1m : 0m,
        IConvertible c => c.ToDecimal(provider),
        _ => 0m,
    };
}
