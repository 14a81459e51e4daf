// Stand-in for DevExpress.Mvvm.IMessageBoxService, its Show overloads (MessageBoxServicePlatformExtensions) and the message-box service a view
// registers (DevExpress MVVM Framework): shows the message with System.Windows.MessageBox on the UI thread.
using System.Windows;

namespace DevExpress.Mvvm
{
    public interface IMessageBoxService
    {
        MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
    }

    public static class MessageBoxServicePlatformExtensions
    {
        public static MessageBoxResult Show(this IMessageBoxService service, string messageBoxText)
        {
            return service.Show(messageBoxText, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(this IMessageBoxService service, string messageBoxText, string caption, MessageBoxButton button)
        {
            return service.Show(messageBoxText, caption, button, MessageBoxImage.None, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(this IMessageBoxService service, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return service.Show(messageBoxText, caption, button, icon, MessageBoxResult.None);
        }
    }

    public class MessageBoxService : IMessageBoxService
    {
        private readonly Window _Owner;

        public MessageBoxService(Window owner)
        {
            _Owner = owner;
        }

        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return _Owner.Dispatcher.Invoke(() => MessageBox.Show(_Owner, messageBoxText, caption, button, icon, defaultResult));
        }
    }
}
