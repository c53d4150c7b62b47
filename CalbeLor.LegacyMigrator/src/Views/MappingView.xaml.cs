/*
 * Code-behind for the mapping view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class MappingView : UserControl
{
    public MappingView()
    {
        InitializeComponent();
    }
}
