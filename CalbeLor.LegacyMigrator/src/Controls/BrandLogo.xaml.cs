/*
 * Code-behind that only loads the control's XAML-defined content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Controls;

public partial class BrandLogo : UserControl
{
    public BrandLogo()
    {
        InitializeComponent();
    }
}
