using System.Windows;

namespace ElnoFen
{
    public partial class App : Application
    {
    }
}
