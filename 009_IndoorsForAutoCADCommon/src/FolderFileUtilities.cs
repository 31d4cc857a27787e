using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD.Common;

public static class FolderFileUtilities
{
  public static string GetNameFromPath(string path)
  {
    try
    {
      // DirectoryInfo.Name gives the last path segment, so it also works for file paths; an
      // invalid path gives an empty string.
      var info = new DirectoryInfo(path);
      return info.Name;
    }
    catch
    {
      return string.Empty;
    }
  }

  public static string GetNameFromDwtPath(string path)
  {
    // The ".dwt" text is removed in any letter case, wherever it occurs in the name.
    var name = GetNameFromPath(path);
    return name == null ? null : Regex.Replace(name, Regex.Escape(".dwt"), string.Empty, RegexOptions.IgnoreCase);
  }

  public static string[] GetDwtFilesFromPath(string path)
  {
    return Directory.GetFiles(path, "*.dwt");
  }

  public static string OpenFileDialogDwgDwt(string title = null)
  {
    OpenFileDialog openFileDialog = new()
    {
      Title = title ?? Strings.Common_OpenFile,
      Filter = "DWG|*.dwg|DWT|*.dwt",
      CheckFileExists = true,
      CheckPathExists = true
    };

    if (openFileDialog.ShowDialog() == false)
      return string.Empty;

    return openFileDialog.FileName;
  }

  public static string ReadTextFromPath(string path)
  {
    // The text file is expected next to the template with the same name; the replace matches ".dwt"
    // in any letter case.
    var strFilename = Regex.Replace(path, Regex.Escape(".dwt"), ".txt", RegexOptions.IgnoreCase);
    if (!File.Exists(strFilename))
      return string.Empty;

    return File.ReadAllText(strFilename);
  }
}
