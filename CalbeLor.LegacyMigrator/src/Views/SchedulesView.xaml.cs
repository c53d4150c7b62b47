/*
 * Code-behind for the schedules view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView()
    {
        InitializeComponent();
    }
}
