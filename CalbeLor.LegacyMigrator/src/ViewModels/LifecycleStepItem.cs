/*
 * Wraps a LifecycleStep for display, copying its title, short label and order once at construction
 * and adding IsCurrent and IsComplete flags that raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalbeLor.LegacyMigrator.Core.Pipeline;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class LifecycleStepItem : ObservableObject
{
    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private bool _isComplete;

    public LifecycleStepItem(LifecycleStep step)
    {
        Step = step;
        Title = step.Title;
        ShortLabel = step.ShortLabel;
        Order = step.Order;
    }

    public LifecycleStep Step { get; }

    public string Title { get; }

    public string ShortLabel { get; }

    public int Order { get; }
}
