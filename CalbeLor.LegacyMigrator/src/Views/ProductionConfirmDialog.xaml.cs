/*
 * Confirmation window that holds back a production write until the user types a required phrase
 * exactly. The constructor shows the phrase, the tenant warning and, when a dry run is active, a
 * banner, then validates once so the button and border match the empty box. Each text change
 * re-runs UpdateValidation, which enables Confirm and colours the box. OnConfirm checks the phrase
 * again before it records the result, and callers read WasCancelled and TypedPhrase after
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;

namespace CalbeLor.LegacyMigrator.Views;

public partial class ProductionConfirmDialog : Window
{
    private readonly string _requiredPhrase;

    public ProductionConfirmDialog(string tenantId, string requiredPhrase, bool dryRunActive = false)
    {
        InitializeComponent();
        _requiredPhrase = requiredPhrase;
        PhraseDisplay.Text = requiredPhrase;
        MessageText.Text =
            $"You are about to write data into the PRODUCTION CalbeLor environment for tenant '{tenantId}'.\n\n"
            + "This cannot be undone from the migrator. Confirm only if you intend to migrate live data.";

        if (dryRunActive)
        {
            DryRunBanner.Visibility = Visibility.Visible;
            DryRunBannerText.Text = "Dry run is ON — even after confirming, this Start will transform and validate without "
                                    + "writing production data. Clear Dry run on Options for a real write.";
        }

        UpdateValidation();
        // Focus is set on Loaded because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) =>
        {
            PhraseBox.Focus();
            Keyboard.Focus(PhraseBox);
        };
    }

    /// <summary>
    /// Starts as true, so closing the window any way other than Confirm reads as cancelled.
    /// </summary>
    public bool WasCancelled { get; private set; } = true;

    public string? TypedPhrase { get; private set; }

    private void OnPhraseChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateValidation();

    private void UpdateValidation()
    {
        var typed = PhraseBox.Text ?? string.Empty;
        // Only surrounding whitespace is forgiven, and the comparison is ordinal: " GO " matches
        // "GO", but "go" does not.
        var matches = string.Equals(typed.Trim(), _requiredPhrase, StringComparison.Ordinal);
        ConfirmButton.IsEnabled = matches;

        // A blank box gets neutral styling and no error text.
        if (string.IsNullOrWhiteSpace(typed))
        {
            ValidationText.Visibility = Visibility.Collapsed;
            // Each brush falls back to a fixed colour when its resource key is not found.
            PhraseBox.BorderBrush = (System.Windows.Media.Brush?)TryFindResource("SoftBorderBrush") ?? System.Windows.Media.Brushes.Gray;
            return;
        }

        if (matches)
        {
            ValidationText.Visibility = Visibility.Collapsed;
            PhraseBox.BorderBrush = (System.Windows.Media.Brush?)TryFindResource("SuccessBrush") ?? System.Windows.Media.Brushes.LimeGreen;
            return;
        }

        ValidationText.Text = $"Does not match. Type {_requiredPhrase} exactly (case-sensitive).";
        ValidationText.Visibility = Visibility.Visible;
        PhraseBox.BorderBrush = (System.Windows.Media.Brush?)TryFindResource("DangerBrush") ?? System.Windows.Media.Brushes.IndianRed;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // A non-matching phrase never closes the dialog as confirmed; it only refreshes the error
        // display.
        if (!string.Equals(PhraseBox.Text?.Trim(), _requiredPhrase, StringComparison.Ordinal))
        {
            UpdateValidation();
            return;
        }

        WasCancelled = false;
        // Keeps the untrimmed text as typed, not the trimmed value that was compared.
        TypedPhrase = PhraseBox.Text;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        WasCancelled = true;
        TypedPhrase = null;
        DialogResult = false;
    }
}
