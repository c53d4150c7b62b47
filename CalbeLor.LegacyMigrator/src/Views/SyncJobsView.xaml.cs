/*
 * Code-behind for the sync jobs view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class SyncJobsView : UserControl
{
    public SyncJobsView()
    {
        InitializeComponent();
    }
}
