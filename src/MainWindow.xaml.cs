using System.Windows;
using EspressivoMaster.Model;

namespace EspressivoMaster
{
    /// <summary>
    /// Creates the one MainViewModel, which reads this window's font size and size whenever it
    /// opens a dialog.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            MainViewModel viewModel = new MainViewModel();
            viewModel.MainWindow = this;
            DataContext = viewModel;
        }
    }
}
