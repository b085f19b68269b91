/*
 * Keeps the window's status line and progress bar current during work that runs on the UI thread.
 */
using MideVioronics.TinyCLR.Config;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace MideVioronics.TinyCLR.Config
{
    public partial class MainWindow
    {

        private delegate void EmptyDelegate();

        protected void RefreshUI()
        {
            // Invoking an empty delegate at Background priority returns only after the dispatcher
            // has run queued work of higher priority, such as rendering, so the window repaints.
            Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new EmptyDelegate(delegate { }));
        }

        private void ProgressBarUpdate(long value, long total, string text, bool showPercent = true)
        {
            // Total must not be 0, because integer division by zero throws. For example, 250 of
            // 1000 gives 25.
            long percent = (value * 100) / total;

            // Rounds 99% up to 100, which also hides the bar. For example, 995 of 1000 hides it.
            if (percent >= 99) percent = 100;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = text + (showPercent ? percent.ToString() + "%" : "");
            if (value > 0)
                StatusProgressBar.Visibility = Visibility.Visible;
            StatusProgressBar.Value = (int)value;
            StatusProgressBar.Maximum = (int)total;

            //hide on finish
            if (value == total || percent == 100)
                StatusProgressBar.Visibility = Visibility.Hidden;
        }
    }
}
