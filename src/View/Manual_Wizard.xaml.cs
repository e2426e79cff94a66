/*
 * Code-behind that only builds this control from its XAML layout.
 */
using System.Windows.Controls;

namespace EspressivoMaster.View
{
    public partial class Manual_Wizard : UserControl
    {
        public Manual_Wizard()
        {
            InitializeComponent();
        }
    }
}
