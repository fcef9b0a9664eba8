using System.Windows;

namespace OutilServices
{
    public partial class App : Application
    {
    }
}
