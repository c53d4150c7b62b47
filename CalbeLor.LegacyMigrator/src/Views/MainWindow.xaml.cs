/*
 * Code-behind for the main window; it only loads its XAML-defined layout.
 */
using System.Windows;

namespace CalbeLor.LegacyMigrator.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
