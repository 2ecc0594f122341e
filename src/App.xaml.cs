using System.Windows;

namespace ModForge.Windows
{
    public partial class App : Application
    {
    }
}
