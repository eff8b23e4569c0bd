using Microsoft.Win32;

namespace ETABS.Desktop.Services
{
    public class FileDialogService
    {
        /// <summary>Asks for the model file of the given host; null when cancelled.</summary>
        public string SelectModelFile(string hostKey)
        {
            var ext = HostModel.ExtensionFor(hostKey);
            var filter = HostModel.ModelDisplayOf(hostKey) + "|*" + ext;
            if (ext == ".edb") filter += ";*.e2k;*.$et";
            var dialog = new OpenFileDialog { Filter = filter + "|*.*|*.*", CheckFileExists = true };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
