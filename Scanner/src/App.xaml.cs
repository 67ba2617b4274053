using System.Windows;

namespace Scanner
{
    public partial class App : Application
    {
    }
}
