using System.Windows;

namespace VeltaNor
{
    public partial class App : Application
    {
    }
}
