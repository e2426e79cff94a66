/*
 * Code-behind that only builds this control from its XAML layout.
 */
using System.Windows.Controls;

namespace EspressivoMaster.View
{
    public partial class Calibration_Wizard : UserControl
    {
        public Calibration_Wizard()
        {
            InitializeComponent();
        }
    }
}
