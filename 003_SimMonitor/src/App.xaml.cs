using System.Windows;

namespace SimMonitor
{
    public partial class App : Application
    {
    }
}
