using System.Windows;

namespace EspressivoMaster
{
    public partial class App : Application
    {
    }
}
