/*
 * Options page that edits the active profile's migration options in place, reading and writing
 * each field straight through AppState.Profile.Options. Numeric setters clamp their input before
 * writing, and every setter goes through SetOption or Toggle, which write the value, raise the
 * change notice and recompute the badge. The badge reflects whether AppState.OptionsReviewed is
 * set and whether DryRun is on. ConfirmOptions sets that flag and logs an activity entry, and a
 * PropertyChanged handler on AppState keeps the badge in step when the flag changes from
 * elsewhere.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class OptionsViewModel : PageViewModel, IPageNavigationAware
{
    private readonly AppState _state;

    public OptionsViewModel(AppState state)
        : base("Options",
            "M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9 " +
            "M12 3 V6 M12 18 V21 M3 12 H6 M18 12 H21 " +
            "M6 6 L8 8 M16 16 L18 18 M18 6 L16 8 M8 16 L6 18")
    {
        _state = state;
        // Only a change to OptionsReviewed refreshes the badge; other AppState property changes
        // are ignored here.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.OptionsReviewed))
            {
                RefreshBadge();
            }
        };
        // Sets the badge once at construction, since the handler above reacts only to later
        // changes.
        RefreshBadge();
    }

    /// <summary>
    /// Nothing is cached, so if AppState.Profile is replaced, the next read or write goes to the
    /// new profile's options.
    /// </summary>
    private MigrationOptions Options => _state.Profile.Options;

    /// <summary>
    /// Other pages change the options without notice (a loaded profile, an imported package,
    /// resume's SkipAlreadyMigrated), so every field is read again on each visit.
    /// </summary>
    public void OnNavigatedTo()
    {
        // An empty property name tells bindings that all properties changed, which makes them
        // re-query every getter at once.
        OnPropertyChanged(string.Empty);
        RefreshBadge();
    }

    public int BatchSize
    {
        get => Options.BatchSize;
        // Out-of-range input is stored clamped, e.g. 50000 is stored as 20000 and 0 as 1; the
        // change notice then lets the bound field show the clamped value.
        set => SetOption(v => Options.BatchSize = v, Math.Clamp(value, 1, 20_000));
    }

    public int PipelineDepth
    {
        get => Options.PipelineDepth;
        set => SetOption(v => Options.PipelineDepth = v, Math.Clamp(value, 1, 32));
    }

    public int UploadConcurrency
    {
        get => Options.UploadConcurrency;
        set => SetOption(v => Options.UploadConcurrency = v, Math.Clamp(value, 1, 4));
    }

    public int MaxRetries
    {
        get => Options.MaxRetries;
        set => SetOption(v => Options.MaxRetries = v, Math.Clamp(value, 0, 10));
    }

    public double RetryBaseSeconds
    {
        get => Options.RetryBaseDelay.TotalSeconds;
        // Seconds are clamped to 0.5 through 60 before conversion, so an input of 0.1 is stored as
        // a 500 ms TimeSpan.
        set => SetOption(v => Options.RetryBaseDelay = TimeSpan.FromSeconds(v), Math.Clamp(value, 0.5, 60));
    }

    public bool DryRun
    {
        get => Options.DryRun;
        set => SetOption(v => Options.DryRun = v, value);
    }

    public bool SkipAlreadyMigrated
    {
        get => Options.SkipAlreadyMigrated;
        set => SetOption(v => Options.SkipAlreadyMigrated = v, value);
    }

    public bool ResumeFromLastPosition
    {
        get => Options.ResumeFromLastPosition;
        set => SetOption(v => Options.ResumeFromLastPosition = v, value);
    }

    public int LateArrivalLookbackDays
    {
        get => Options.LateArrivalLookbackDays;
        set => SetOption(v => Options.LateArrivalLookbackDays = v, Math.Clamp(value, 0, 90));
    }

    public bool CreateSourceIndexes
    {
        get => Options.CreateSourceIndexes;
        set => SetOption(v => Options.CreateSourceIndexes = v, value);
    }

    public bool UseTableLock
    {
        get => Options.UseTableLock;
        set => SetOption(v => Options.UseTableLock = v, value);
    }

    public bool CreatePlaceholderItemCodes
    {
        // Any policy other than CreatePlaceholder reads as false, and setting false always writes
        // QuarantineDocument.
        get => Options.MissingItemCode == MissingItemCodePolicy.CreatePlaceholder;
        set => SetOption(
            v => Options.MissingItemCode = v ? MissingItemCodePolicy.CreatePlaceholder : MissingItemCodePolicy.QuarantineDocument,
            value);
    }

    public bool AttachOrphanTaxWhenSingleLine
    {
        // Any policy other than AttachWhenSingleLine reads as false, and setting false always writes
        // Quarantine.
        get => Options.OrphanLineTax == OrphanLineTaxPolicy.AttachWhenSingleLine;
        set => SetOption(
            v => Options.OrphanLineTax = v ? OrphanLineTaxPolicy.AttachWhenSingleLine : OrphanLineTaxPolicy.Quarantine,
            value);
    }

    public string FallbackTimeZoneId
    {
        get => Options.FallbackTimeZoneId;
        set => SetOption(v => Options.FallbackTimeZoneId = v, value);
    }

    public bool RunItemCodes
    {
        get => Options.SelectedModules.Contains(MigrationModule.ItemCodes);
        set => Toggle(MigrationModule.ItemCodes, value);
    }

    public bool RunSentInvoices
    {
        get => Options.SelectedModules.Contains(MigrationModule.SentInvoices);
        set => Toggle(MigrationModule.SentInvoices, value);
    }

    public bool RunReceivedInvoices
    {
        get => Options.SelectedModules.Contains(MigrationModule.ReceivedInvoices);
        set => Toggle(MigrationModule.ReceivedInvoices, value);
    }

    public bool RunReceipts
    {
        get => Options.SelectedModules.Contains(MigrationModule.Receipts);
        set => Toggle(MigrationModule.Receipts, value);
    }

    [RelayCommand]
    private void ConfirmOptions()
    {
        _state.OptionsReviewed = true;
        Badge = Options.DryRun ? "Reviewed · Dry run" : "Reviewed";
        _state.AppendActivity("Options", "Options confirmed for this profile.", "INF");
    }

    private void Toggle(MigrationModule module, bool enabled)
    {
        if (enabled)
        {
            Options.SelectedModules.Add(module);
        }
        else
        {
            Options.SelectedModules.Remove(module);
        }

        // All four flags are raised because they all read the one SelectedModules collection.
        OnPropertyChanged(nameof(RunItemCodes));
        OnPropertyChanged(nameof(RunSentInvoices));
        OnPropertyChanged(nameof(RunReceivedInvoices));
        OnPropertyChanged(nameof(RunReceipts));
        RefreshBadge();
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises its own change
    /// notice without passing it.
    /// </summary>
    private void SetOption<T>(Action<T> apply, T value, [CallerMemberName] string? property = null)
    {
        // The value is written even when it equals the current one, and the notice and badge
        // refresh follow in either case.
        apply(value);
        OnPropertyChanged(property);
        RefreshBadge();
    }

    /// <summary>
    /// The two flags give four texts, e.g. not reviewed with DryRun on gives "Confirm needed · Dry
    /// run".
    /// </summary>
    private void RefreshBadge()
    {
        if (!_state.OptionsReviewed)
        {
            Badge = Options.DryRun ? "Confirm needed · Dry run" : "Confirm needed";
        }
        else
        {
            Badge = Options.DryRun ? "Reviewed · Dry run" : "Reviewed";
        }
    }
}
