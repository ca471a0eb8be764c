using System.Windows;

namespace MetaMBXCompiler.Windows
{
    public partial class App : Application
    {
    }
}
