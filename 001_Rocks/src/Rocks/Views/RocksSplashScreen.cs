/*
 * Shows a borderless, topmost wait window with an indeterminate progress bar and a wait cursor for
 * as long as the object lives, closing when it is disposed. The constructor and Dispose both run
 * their work through the application's Dispatcher.Invoke, so either can be called from a worker
 * thread and waits until done. Without Application.Current nothing is shown and Dispose does
 * nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Rocks.Views
{
    /// <summary>
    /// Finestra di attesa mostrata mentre il lavoro è in corso: si chiude con Dispose.
    /// </summary>
    public class RocksSplashScreen : IDisposable
    {
        public enum SplashScreenTypes
        {
            Wait
        }

        private Window _Window;

        public RocksSplashScreen(SplashScreenTypes type)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The active window, or else the main window, becomes the owner, so the wait
                // window centers on it.
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                _Window = new Window()
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false,
                    Topmost = true,
                    Content = new Border()
                    {
                        Padding = new Thickness(30, 20, 30, 20),
                        Child = new StackPanel()
                        {
                            Children =
                            {
                                new TextBlock() { Text = "Attendere prego...", FontSize = 16, Margin = new Thickness(0, 0, 0, 10) },
                                new ProgressBar() { IsIndeterminate = true, Width = 220, Height = 14 }
                            }
                        }
                    }
                };
                // WPF refuses an owner that has never been shown, so an unloaded owner is skipped
                // and the window centers on the screen.
                if (owner != null && owner.IsLoaded)
                {
                    _Window.Owner = owner;
                }
                else
                {
                    _Window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                // The wait cursor covers the whole application until Dispose clears it.
                Mouse.OverrideCursor = Cursors.Wait;
                _Window.Show();
            });
        }

        public void Dispose()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The null check makes a second Dispose harmless.
                if (_Window != null)
                {
                    _Window.Close();
                    _Window = null;
                    Mouse.OverrideCursor = null;
                }
            });
        }
    }
}
