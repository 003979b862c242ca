using System.Windows;

namespace Lanrinex.AnimeTrimmer.Desktop
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
