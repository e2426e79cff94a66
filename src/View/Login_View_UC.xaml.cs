/*
 * Code-behind that only builds this control from its XAML layout.
 */
using System.Windows.Controls;

namespace EspressivoMaster.View
{
    public partial class Login_View_UC : UserControl
    {
        public Login_View_UC()
        {
            InitializeComponent();
        }
    }
}
