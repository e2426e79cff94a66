/*
 * Seeds the shared view model's countdown properties from the caller's text and seconds, then
 * drives them with a one-second dispatcher timer until the host window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EspressivoMaster.Model;

namespace EspressivoMaster.View
{
    /// <summary>
    /// Counts the view model's CountdownValue down once a second, and at 0 sets
    /// CountdownFinished and closes its window.
    /// </summary>
    public partial class Countdown_View : UserControl
    {
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public Countdown_View(MainViewModel viewModel, string text, int seconds)
        {
            viewModel.CountdownText = text;
            viewModel.CountdownMaxValue = seconds;
            viewModel.CountdownValue = seconds;
            // Reset here, so after the window closes CountdownFinished is true only if the count
            // ran out, and false if the window was closed some other way.
            viewModel.CountdownFinished = false;
            InitializeComponent();

            _timer.Tick += (sender, e) =>
            {
                viewModel.CountdownValue--;
                // Using <= rather than == still ends a count started at 0: the first tick makes it
                // -1 and stops.
                if (viewModel.CountdownValue <= 0)
                {
                    // Stopping first means no further tick can fire on a closed window.
                    _timer.Stop();
                    viewModel.CountdownFinished = true;
                    Window.GetWindow(this).Close();
                }
            };
            _timer.Start();
        }
    }
}
