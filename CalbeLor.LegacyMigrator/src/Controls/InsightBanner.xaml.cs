/*
 * Code-behind that exposes Insight and DrillCommand as dependency properties for binding. Neither
 * has metadata, so both start null and nothing here reacts when they change.
 */
using System.Windows;
using System.Windows.Input;
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;

namespace CalbeLor.LegacyMigrator.Controls;

public partial class InsightBanner : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty InsightProperty = DependencyProperty.Register(
        nameof(Insight), typeof(InsightItem), typeof(InsightBanner));

    public static readonly DependencyProperty DrillCommandProperty = DependencyProperty.Register(
        nameof(DrillCommand), typeof(ICommand), typeof(InsightBanner));

    public InsightBanner()
    {
        InitializeComponent();
    }

    public InsightItem? Insight
    {
        get => (InsightItem?)GetValue(InsightProperty);
        set => SetValue(InsightProperty, value);
    }

    public ICommand? DrillCommand
    {
        get => (ICommand?)GetValue(DrillCommandProperty);
        set => SetValue(DrillCommandProperty, value);
    }
}
