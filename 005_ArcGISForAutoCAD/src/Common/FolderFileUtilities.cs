using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ArcGISForAutoCAD.Common
{
    /// <summary>
    /// File and folder helpers for drawing templates: a template "name.dwt" may have its
    /// description in "name.txt" beside it.
    /// </summary>
    internal static class FolderFileUtilities
    {
        public static string GetNameFromPath(string path) => Path.GetFileName(path);

        public static IEnumerable<string> GetDwtFilesFromPath(string root) => Directory.GetFiles(root, "*.dwt");

        public static string GetNameFromDwtPath(string path) => Path.GetFileNameWithoutExtension(path);

        /// <summary>
        /// The text of the template's description file, or an empty text when it has none.
        /// </summary>
        public static string ReadTextFromPath(string path)
        {
            var textFile = Path.ChangeExtension(path, ".txt");
            return File.Exists(textFile) ? File.ReadAllText(textFile) : string.Empty;
        }

        /// <summary>
        /// Asks for a drawing or drawing template file; gives null when cancelled.
        /// </summary>
        public static string OpenFileDialogDwgDwt(string title)
        {
            var dialog = new OpenFileDialog { Title = title, Filter = "Drawing (*.dwg;*.dwt)|*.dwg;*.dwt" };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
