// Stand-in for Ookii.Dialogs.Wpf.VistaSaveFileDialog / VistaOpenFileDialog (Ookii.Dialogs): the properties Rocks sets,
// the work done by the Microsoft.Win32 file dialogs.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog
    {
        public bool OverwritePrompt { get; set; }
        public bool AddExtension { get; set; }
        public string Title { get; set; }
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new SaveFileDialog() { OverwritePrompt = OverwritePrompt, AddExtension = AddExtension, Title = Title, DefaultExt = DefaultExt, Filter = Filter, FileName = FileName ?? "" };
            bool? result = dialog.ShowDialog();
            FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaOpenFileDialog
    {
        public bool CheckFileExists { get; set; }
        public bool AddExtension { get; set; }
        public string Title { get; set; }
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new OpenFileDialog() { CheckFileExists = CheckFileExists, AddExtension = AddExtension, Title = Title, DefaultExt = DefaultExt, Filter = Filter, FileName = FileName ?? "" };
            bool? result = dialog.ShowDialog();
            FileName = dialog.FileName;
            return result;
        }
    }
}
