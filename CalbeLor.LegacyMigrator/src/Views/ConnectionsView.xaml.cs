using System.Windows;
using System.Windows.Controls;
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Views;

public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox cannot be bound, so each box writes its secret into the settings object it
    /// shows (a SQL connection or the API settings).
    /// </summary>
    private void OnSecretChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        switch (box.DataContext)
        {
            case SqlConnectionSettings sql:
                sql.Password = box.Password;
                break;
            case ApiMigrationSettings api:
                api.ApiKey = box.Password;
                break;
        }
    }

    /// <summary>Shows the secret of a newly loaded profile.</summary>
    private void OnSecretContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)sender;
        var secret = e.NewValue switch
        {
            SqlConnectionSettings sql => sql.Password,
            ApiMigrationSettings api => api.ApiKey,
            _ => string.Empty
        };
        if (box.Password != secret)
            box.Password = secret;
    }
}
