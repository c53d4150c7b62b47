/*
 * Code-behind for the options view; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class OptionsView : UserControl
{
    public OptionsView()
    {
        InitializeComponent();
    }
}
