// Stand-in for DevExpress.Xpf.Core.DXMessageBox (DevExpress WPF controls): shows the message with System.Windows.MessageBox.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(messageBoxText, caption, button);
        }
    }
}
