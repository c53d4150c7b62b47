/*
 * Code-behind that exposes Kpi and DrillCommand as dependency properties for binding. Neither has
 * metadata, so both start null and nothing here reacts when they change.
 */
using System.Windows;
using System.Windows.Input;
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;

namespace CalbeLor.LegacyMigrator.Controls;

public partial class KpiMetricCard : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty KpiProperty = DependencyProperty.Register(
        nameof(Kpi), typeof(ExecutiveKpi), typeof(KpiMetricCard));

    public static readonly DependencyProperty DrillCommandProperty = DependencyProperty.Register(
        nameof(DrillCommand), typeof(ICommand), typeof(KpiMetricCard));

    public KpiMetricCard()
    {
        InitializeComponent();
    }

    public ExecutiveKpi? Kpi
    {
        get => (ExecutiveKpi?)GetValue(KpiProperty);
        set => SetValue(KpiProperty, value);
    }

    public ICommand? DrillCommand
    {
        get => (ICommand?)GetValue(DrillCommandProperty);
        set => SetValue(DrillCommandProperty, value);
    }
}
