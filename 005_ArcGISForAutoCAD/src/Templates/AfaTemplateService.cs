/*
 * Builds a tree of template folders from the session's configured template root paths, and imports
 * a chosen template's schema into the drawing. GetTemplates walks each root that exists on disk. A
 * recursive reader turns each subdirectory into a folder node holding its DWT templates and nested
 * folders, and a read error collapses that level to an empty list.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Templates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ArcGISForAutoCAD.Templates
{
  public class AfaTemplateService : ITemplateService
  {
    #region Singleton

    public static AfaTemplateService Instance => new Lazy<AfaTemplateService>().Value;
    #endregion Singleton
    public IEnumerable<ITemplateFolder> GetTemplates()
    {
      var templateRootPaths = ArcGISForCad.App.AfcSession.TemplatesManager.TemplatePaths;

      // With no configured roots the user gets a command-line notice; configured roots that are
      // missing on disk are dropped silently by the Directory.Exists filter below.
      if (templateRootPaths.Count == 0)
      {
        Common.DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Templates_CouldNotResolveTemplatesFolder);
        return new List<ITemplateFolder>(0);
      }

      // At this point, templateRootPaths will contain at least 1 template folder path
      var templates = new List<ITemplateFolder>();
      var paths = templateRootPaths.Where(Directory.Exists);
      foreach (var path in paths)
      {
        // Only subdirectories of a root become folders, so DWT files sitting directly in a root
        // are not read.
        templates.AddRange(_getTemplateFolders(path));
      }

      return templates;
    }

    public async Task ImportTemplateAsync(ITemplate template)
    {
      // A null template passes a null location on to the import command.
      await DocumentCommands.ImportSchemaCommand(template?.Location);
      return;
    }

    #region .: DWT Reading :.

    private static List<ITemplateFolder> _getTemplateFolders(string root)
    {
      try
      {
        // Each subdirectory yields a folder with its own templates and the folders beneath it, so
        // the tree's depth follows the disk. The nested call has its own catch, so an error deep
        // down empties only that subtree.
        var folders = new List<ITemplateFolder>(Directory.GetDirectories(root)
                                                         .Select(path => new AfcTemplateFolder(FolderFileUtilities.GetNameFromPath(path),
                                                                                               path,
                                                                                               _getTemplates(path),
                                                                                               _getTemplateFolders(path)
                                                                                                 .ToList()))
                                                         .ToList());
        return folders;
      }
      catch
      {
        // An exception while listing this level yields an empty list instead of reaching the
        // caller.
        return new List<ITemplateFolder>(0);
      }
    }

    private static List<ITemplate> _getTemplates(string root)
    {
      try
      {
        return FolderFileUtilities.GetDwtFilesFromPath(root)
                                  .Select(path =>
                                          {
                                            var name = FolderFileUtilities.GetNameFromDwtPath(path);
                                            var xml = FolderFileUtilities.ReadTextFromPath(path);
                                            var img = ImageUtility.GetImage(path, name);
                                            return new AfcTemplate(name, path, xml, img);
                                          }).Cast<ITemplate>().ToList();
      }
      catch
      {
        // One failing file discards every template in this folder, not just that one.
        return new List<ITemplate>(0);
      }
    }

    #endregion .: DWT Reading :.
  }
}
