using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CommonLib.Views
{
    /// <summary>What the work run by <see cref="ProgressUtils.ShowProgressBar"/> reports to its window.</summary>
    public class ProgressController
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly ProgressBar _bar;
        private readonly Action _complete;

        internal ProgressController(ProgressBar bar, Action complete)
        {
            _bar = bar;
            _complete = complete;
        }

        public CancellationToken CancellationToken => _cancellation.Token;

        public bool IsIndeterminate
        {
            get => _bar.Dispatcher.Invoke(() => _bar.IsIndeterminate);
            set => _bar.Dispatcher.Invoke(() => _bar.IsIndeterminate = value);
        }

        /// <summary>Progress from 0 to 1.</summary>
        public void Report(double value) => _bar.Dispatcher.BeginInvoke(new Action(() => _bar.Value = value));

        /// <summary>Closes the window, which returns ShowProgressBar to its caller.</summary>
        public void Complete() => _complete();

        internal void Cancel() => _cancellation.Cancel();
    }

    public static class ProgressUtils
    {
        /// <summary>
        /// Shows a modal progress window that runs <paramref name="work"/> and stays open until the
        /// work calls Complete, then waits <paramref name="closeDelayMilliseconds"/> and closes.
        /// </summary>
        public static void ShowProgressBar(Func<ProgressController, Task> work, string title, string content,
            bool canCancel, Window owner, int closeDelayMilliseconds)
        {
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 18, Margin = new Thickness(0, 12, 0, 0) };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(bar);
            var window = new Window
            {
                Title = title,
                Content = panel,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner != null && owner.IsVisible ? owner : null
            };

            var completed = false;
            ProgressController controller = null;
            controller = new ProgressController(bar, () =>
            {
                completed = true;
                window.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (closeDelayMilliseconds > 0) await Task.Delay(closeDelayMilliseconds);
                    window.Close();
                }));
            });

            if (canCancel)
            {
                var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
                cancel.Click += (s, e) => controller.Cancel();
                panel.Children.Add(cancel);
            }

            // Closing by hand only asks the work to stop; the window closes when it completes.
            window.Closing += (s, e) =>
            {
                if (completed) return;
                controller.Cancel();
                e.Cancel = true;
            };
            window.Loaded += async (s, e) =>
            {
                try
                {
                    await work(controller);
                }
                finally
                {
                    if (!completed) controller.Complete();
                }
            };
            window.ShowDialog();
        }
    }
}
