using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Adapters;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Security;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using Serilog;

namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>
/// Source and destination settings of the profile. The fields bind straight to the profile's
/// settings objects; ConnectionsComplete is set once the source and the destination (database
/// test, or API handshake on the API channel) have both passed.
/// </summary>
public sealed partial class ConnectionsViewModel : PageViewModel, IPageNavigationAware
{
    private readonly AppState _state;
    private readonly ProfileStore _profiles = new();

    [ObservableProperty] private string _status = "Enter the legacy source and the destination, then test both.";
    [ObservableProperty] private string _sourceResult = "Not tested";
    [ObservableProperty] private string _targetResult = "Not tested";
    [ObservableProperty] private bool _sourcePassed;
    [ObservableProperty] private bool _targetPassed;
    [ObservableProperty] private TenantDescriptor? _selectedTenant;
    [ObservableProperty] private string? _selectedProfileName;

    public ConnectionsViewModel(AppState state)
        : base("Connections", "M4 6 A8 3 0 1 0 20 6 A8 3 0 1 0 4 6 M4 6 V18 A8 3 0 0 0 20 18 V6 M4 12 A8 3 0 0 0 20 12")
    {
        _state = state;
        _state.PropertyChanged += OnStateChanged;
    }

    public MigrationProfile Profile => _state.Profile;
    public ObservableCollection<TenantDescriptor> Tenants { get; } = [];
    public ObservableCollection<string> ProfileNames { get; } = [];
    public IReadOnlyList<MigrationClientEnvironment> ApiEnvironments { get; } = Enum.GetValues<MigrationClientEnvironment>();
    public IReadOnlyList<SyncSourceKind> SourceKinds { get; } = Enum.GetValues<SyncSourceKind>();

    public bool UseDirectConnection
    {
        get => Profile.Target.UseDirectConnection;
        set
        {
            Profile.Target.UseDirectConnection = value;
            // The direct fields bind into this object, so it must exist before they are shown.
            if (value)
                Profile.Target.DirectTenantDatabase ??= new SqlConnectionSettings();
            OnPropertyChanged();
            OnPropertyChanged(nameof(Profile));
        }
    }

    public void OnNavigatedTo()
    {
        ProfileNames.Clear();
        foreach (var name in _profiles.ListProfileNames())
            ProfileNames.Add(name);
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(UseDirectConnection));
    }

    [RelayCommand]
    private async Task TestSourceAsync(CancellationToken cancellationToken)
    {
        await RunAsync("Testing the legacy source…", async () =>
        {
            var result = await ConnectionTester.TestSourceAsync(Profile.Source.BuildConnectionString(), cancellationToken).ConfigureAwait(true);
            SourcePassed = result.Success;
            SourceResult = result.Message;
        });
    }

    [RelayCommand]
    private async Task TestTargetAsync(CancellationToken cancellationToken)
    {
        await RunAsync("Testing the destination…", async () =>
        {
            try
            {
                var (connectionString, _) = await MigrationEnvironment.ResolveTargetAsync(Profile, cancellationToken).ConfigureAwait(true);
                var result = await ConnectionTester.TestTargetAsync(connectionString, cancellationToken).ConfigureAwait(true);
                TargetPassed = result.Success;
                TargetResult = result.Message;
            }
            catch (InvalidOperationException ex)
            {
                TargetPassed = false;
                TargetResult = ex.Message;
            }
        });
    }

    [RelayCommand]
    private async Task ListTenantsAsync(CancellationToken cancellationToken)
    {
        await RunAsync("Reading the tenant registry…", async () =>
        {
            var registry = Profile.Target.Registry.BuildConnectionString();
            var test = await ConnectionTester.TestRegistryAsync(registry, cancellationToken).ConfigureAwait(true);
            TargetResult = test.Message;
            Tenants.Clear();
            if (!test.Success)
                return;
            foreach (var tenant in await new TenantRegistry(registry).ListAsync(cancellationToken).ConfigureAwait(true))
                Tenants.Add(tenant);
            SelectedTenant = Tenants.FirstOrDefault(t => string.Equals(t.Id, Profile.Target.TenantId, StringComparison.OrdinalIgnoreCase));
        });
    }

    partial void OnSelectedTenantChanged(TenantDescriptor? value)
    {
        if (value is null)
            return;
        Profile.Target.TenantId = value.Id;
        OnPropertyChanged(nameof(Profile));
    }

    [RelayCommand]
    private async Task HandshakeAsync(CancellationToken cancellationToken)
    {
        await RunAsync("Handshake with the Migration API…", async () =>
        {
            if (string.IsNullOrWhiteSpace(Profile.Api.ApiKey))
            {
                TargetResult = "Enter the Migration API key first.";
                return;
            }

            using var client = new ApiMigrationClientAdapter();
            var handshake = await client.HandshakeAsync(Profile, cancellationToken).ConfigureAwait(true);
            TargetResult = string.Join(" ", handshake.Messages);
            // On the API channel the handshake is the destination check.
            if (handshake.Compatible)
            {
                Profile.Target.TenantId = handshake.TenantId;
                OnPropertyChanged(nameof(Profile));
                if (string.IsNullOrWhiteSpace(TargetResult))
                    TargetResult = $"Handshake passed for tenant {handshake.TenantId}.";
            }

            if (Profile.Api.UseSecureApi)
                TargetPassed = handshake.Compatible;
        });
    }

    [RelayCommand]
    private async Task SaveProfileAsync(CancellationToken cancellationToken)
    {
        await RunAsync("Saving the profile…", async () =>
        {
            await _profiles.SaveAsync(Profile, cancellationToken).ConfigureAwait(true);
            if (!ProfileNames.Contains(Profile.Name))
                ProfileNames.Add(Profile.Name);
            Status = $"Profile '{Profile.Name}' saved (passwords and the API key are stored protected).";
        });
    }

    [RelayCommand]
    private async Task LoadProfileAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(SelectedProfileName))
            return;
        await RunAsync("Loading the profile…", async () =>
        {
            var profile = await _profiles.LoadAsync(SelectedProfileName, cancellationToken).ConfigureAwait(true);
            if (profile is null)
            {
                Status = $"Profile '{SelectedProfileName}' was not found.";
                return;
            }

            // Replacing the profile clears every step flag; the connections must be tested again.
            _state.ReplaceProfile(profile);
            Status = $"Profile '{profile.Name}' loaded. Test the source and destination again.";
        });
    }

    partial void OnSourcePassedChanged(bool value) => UpdateCompletion();
    partial void OnTargetPassedChanged(bool value) => UpdateCompletion();

    private void UpdateCompletion()
    {
        _state.ConnectionsComplete = SourcePassed && TargetPassed;
        Badge = _state.ConnectionsComplete ? "Verified" : string.Empty;
        if (_state.ConnectionsComplete)
            _state.AppendActivity("Connections", "Source and destination passed their tests.");
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppState.Profile))
            return;
        SourcePassed = false;
        TargetPassed = false;
        SourceResult = TargetResult = "Not tested";
        Tenants.Clear();
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(UseDirectConnection));
    }

    /// <summary>Runs one job; failures end up in Status, redacted.</summary>
    private async Task RunAsync(string status, Func<Task> job)
    {
        Status = status;
        try
        {
            await job().ConfigureAwait(true);
            if (Status == status)
                Status = SourcePassed && TargetPassed ? "Source and destination verified." : "Done.";
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled.";
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Connections: {Job} failed", status);
        }
    }
}
