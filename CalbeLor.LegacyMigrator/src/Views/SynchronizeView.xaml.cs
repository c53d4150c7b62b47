/*
 * Code-behind for the synchronize view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class SynchronizeView : UserControl
{
    public SynchronizeView()
    {
        InitializeComponent();
    }
}
