/*
 * Code-behind that only builds the logs view from its XAML markup.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
    }
}
