using System.Windows;

namespace DragonKill.Launcher
{
    public partial class App : Application
    {
    }
}
