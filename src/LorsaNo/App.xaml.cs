using System.Windows;

namespace LorsaNo
{
    public partial class App : Application
    {
    }
}
