using System.Windows.Controls;

namespace CalbeLor.LegacyMigrator.Views;

public partial class CommandCenterView : UserControl
{
    public CommandCenterView()
    {
        InitializeComponent();
    }
}
