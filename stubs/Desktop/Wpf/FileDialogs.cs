// Stand-in for the desktop windows library on a machine whose runtime has none: the file dialog asks its file on the
// command line through the CAD host's editor answer source (as the host's own prompts do); an empty answer cancels.
using System;
using System.IO;
using Autodesk.AutoCAD.EditorInput;

namespace Microsoft.Win32
{
    public abstract class CommonDialog
    {
        public abstract bool? ShowDialog();
    }

    public abstract class CommonItemDialog : CommonDialog
    {
        public string Title { get; set; }
    }

    public abstract class FileDialog : CommonItemDialog
    {
        public string FileName { get; set; } = string.Empty;
        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public bool CheckFileExists { get; set; }
        public bool CheckPathExists { get; set; } = true;

        /// <summary>Asks until the answer names a file that passes the checks set; an empty answer or a cancel gives false.</summary>
        public override bool? ShowDialog()
        {
            while (true)
            {
                var answer = Editor.AnswerSource?.Invoke($"{Title} - file name ({Filter}):")?.Trim().Trim('"');
                if (string.IsNullOrEmpty(answer)) return false;
                if (CheckFileExists && !File.Exists(answer)) Console.WriteLine($"\n{answer}: file not found.");
                else if (CheckPathExists && !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(answer)))) Console.WriteLine($"\n{answer}: path not found.");
                else
                {
                    FileName = answer;
                    return true;
                }
            }
        }
    }

    public sealed class OpenFileDialog : FileDialog
    {
        public OpenFileDialog() => CheckFileExists = true;
    }
}
