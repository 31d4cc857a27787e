using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ArcGISForCad.Templates
{
    /// <summary>
    /// A drawing template the user can start a document from.
    /// </summary>
    public interface ITemplate
    {
        string Name { get; }
        string Location { get; }
        string Description { get; }
        BitmapImage Thumbnail { get; }
    }

    public interface ITemplateFolder
    {
        string Name { get; }
        string Location { get; }
        List<ITemplate> Templates { get; }
        List<ITemplateFolder> SubFolders { get; }
    }

    /// <summary>
    /// Finds the user's templates and imports one into the document.
    /// </summary>
    public interface ITemplateService
    {
        IEnumerable<ITemplateFolder> GetTemplates();
        Task ImportTemplateAsync(ITemplate template);
    }
}
