/*
 * Tree node for templates: a named location with its templates and subfolders. The lists are kept
 * as given, not copied, so later changes to them show through.
 */
using System.Collections.Generic;

namespace ArcGISForCad.Templates
{
    public class AfcTemplateFolder : ITemplateFolder
    {
        public string Name { get; }

        public string Location { get; }

        public List<ITemplate> Templates { get; }

        public List<ITemplateFolder> SubFolders { get; }

        public AfcTemplateFolder(string name, string location, List<ITemplate> templates,
            List<ITemplateFolder> subFolders)
        {
            Name = name;
            Location = location;
            Templates = templates;
            SubFolders = subFolders;
        }
    }
}
