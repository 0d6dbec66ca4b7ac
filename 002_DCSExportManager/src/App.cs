using System.Windows;
using Microsoft.Win32;

namespace DCSExportManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
