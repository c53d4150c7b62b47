/*
 * Code-behind for the run view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class RunView : UserControl
{
    public RunView()
    {
        InitializeComponent();
    }
}
