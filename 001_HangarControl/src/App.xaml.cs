using System.Windows;

namespace HangarControl
{
    public partial class App : Application
    {
    }
}
