using System.Windows;

namespace RalneVan.SecurityPatch.Tls
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
