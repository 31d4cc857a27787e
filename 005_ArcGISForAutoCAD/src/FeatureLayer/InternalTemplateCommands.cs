/*
 * Builds drawing template files from web feature layer items. A command prompts for
 * comma-separated item URLs and an output folder, and each http or https URL gets a new document
 * opened from acad.dwt. For that document, the first web feature layer's portal item properties
 * supply the file name, summary info, a description text file and a thumbnail image. Every web
 * feature layer's schema is then imported, and the drawing is saved as a .dwg that is renamed to
 * .dwt. URLs are handled one at a time, each awaited before the next document opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.Common;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.FeatureLayer
{
    public static class InternalTemplateCommands
    {
        private const string GenerateTemplateCommandName = "Esri_GenerateTemplate";

        [CommandMethod(
            "AFA",
            GenerateTemplateCommandName,
            CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker
        )]
        public static async void GenerateTemplate()
        {
            using var commandHelper = new CommandHelper();
            var ids = commandHelper.PromptString("Enter url(s) separated by commas", false);
            var dir = commandHelper.PromptString("Enter output folder", false);
            await GenerateTemplates(ids, dir);
        }

        /// <summary>
        /// Returns false without writing any file when the network is down, the document carries no
        /// AfaDocument, the URL yields no web feature layer, or the item has no usable Title.
        /// Otherwise it leaves a .dwt in outputFolder, with an optional .txt and .png, and returns
        /// true.
        /// </summary>
        private static async Task<bool> CreateDwt(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string itemUrl, string outputFolder)
        {
            if (NetworkMonitor.Disconnected())
            {
                return false;
            }

            if (acDoc.UserData["ESRI_DocData"] is not AfaDocument afaDoc) return false;

            var layers = await AfcLayer.CreateAfcLayers(itemUrl, afaDoc.DomainCollection, afaDoc.FeatureLayerPropertyTemplateCollection);
            if (layers is null || !layers.OfType<AfcWebFeatureLayer>().Any()) return false;

            var webFeatureLayers = layers.OfType<AfcWebFeatureLayer>().ToList();

            if (!webFeatureLayers.Any()) return false;

            // Only the first web feature layer's item properties are read, and they name every
            // output file.
            var properties = await webFeatureLayers[0].GetPortalItemProperties();
            var fileBaseName = properties.ContainsKey("Title") ? properties["Title"]?.ToString() : null;

            if (string.IsNullOrWhiteSpace(fileBaseName))
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage("Unable to find name");
                return false;
            }

            // Missing Owner and Description keys fall back to fixed text, while missing Snippet,
            // Tags or Title keys leave those fields null.
            var builder = new DatabaseSummaryInfoBuilder
            {
                Author = "Esri, Inc.",
                Comments = properties.ContainsKey("Snippet") ? properties["Snippet"]?.ToString() : null,
                Keywords = properties.ContainsKey("Tags") ? properties["Tags"]?.ToString() : null,
                LastSavedBy = properties.ContainsKey("Owner") ? properties["Owner"]?.ToString() : "Esri",
                Subject = properties.ContainsKey("Description") ? properties["Description"]?.ToString() : "ArcGIS for AutoCAD Drawing Template",
                Title = properties.ContainsKey("Title") ? properties["Title"]?.ToString() : null,
                HyperlinkBase = itemUrl
            };

            if (properties.ContainsKey("Description") && properties["Description"] != null)
            {
                // Path.GetFileName keeps only the last segment of the title, so a title such as
                // "a/b" writes b.txt directly inside outputFolder.
                File.WriteAllText(Path.Combine(outputFolder, Path.GetFileName(fileBaseName + ".txt")), properties["Description"].ToString());
            }
            using (acDoc.LockDocument())
            {
                using var tr = acDoc.Database.TransactionManager.StartTransaction();
                if (properties.ContainsKey("Thumbnail"))
                {
                    try
                    {
                        if (properties["Thumbnail"] is ImageSource image)
                        {
                            SaveImageAsPng(image, Path.Combine(outputFolder, Path.GetFileName(fileBaseName + ".png")));
                            acDoc.Database.ThumbnailBitmap = ImageUtility.ToBitmap(image);
                        }
                    }
                    catch (System.Exception)
                    {
                        // A failed PNG write or bitmap conversion only reports a message. The
                        // summary info below is still set and the template is still produced.
                        DisplayMessageService.CommandLineMessageService.WriteMessage("Unable to generate thumbnail.");
                    }
                }
                acDoc.Database.SummaryInfo = builder.ToDatabaseSummaryInfo();
                tr.Commit();
            }

            // A failed import is reported per layer and does not stop the template from being
            // saved.
            foreach (var layer in webFeatureLayers)
            {
                if (!await afaDoc.ImportSchemaFromWebFeatureLayer(layer, null))
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage("Error importing " + layer.Name);
                }
            }
            afaDoc.Map.RemoveWkt();
            var savedAs = Path.Combine(outputFolder, Path.GetFileName(fileBaseName + ".dwg"));
            acDoc.CloseAndSave(savedAs);

            var newFileName = Path.ChangeExtension(savedAs, ".dwt");

            // An existing template of the same name is deleted first because File.Move does not
            // overwrite, so rerunning replaces the old .dwt.
            if (File.Exists(newFileName))
            {
                File.Delete(newFileName);
            }
            File.Move(savedAs, newFileName);
            return true;
        }

        private static async Task GenerateTemplates(string urls, string outputFolder)
        {
            // Entries that are not absolute http or https URIs are skipped without a message.
            foreach (var url in urls.Split(','))
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
                {
                    // Awaiting CreateDwt keeps only one new document and template in progress at a
                    // time.
                    await CreateDwt(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Add("acad.dwt"), url, outputFolder);
                }
            }
        }

        private static void SaveImageAsPng(ImageSource image, string localFilePath)
        {
            // Nothing is written for a null image, a blank path, or an image that is not a
            // BitmapSource.
            if (image == null) return;
            if (string.IsNullOrWhiteSpace(localFilePath)) return;
            if (image is not BitmapSource bitmapSource) return;

            var pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));

            using var fileStream = new FileStream(localFilePath, FileMode.Create);
            pngBitmapEncoder.Save(fileStream);
        }
    }
}
