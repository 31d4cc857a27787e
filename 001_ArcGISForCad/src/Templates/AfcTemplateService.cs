/*
 * Implements ITemplateService with an empty template listing and an import that only shows a
 * message box.
 */
using System;

using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;


namespace ArcGISForCad.Templates
{
    /// <summary>
    /// Facilitates discovering user templates for the document.
    /// </summary>
    public class AfcTemplateService : ITemplateService
    {
        /// <summary>
        /// Each read builds a new Lazy, and so a new instance; nothing is shared between reads.
        /// </summary>
        public static AfcTemplateService Instance => new Lazy<AfcTemplateService>().Value;
        

        public IEnumerable<ITemplateFolder> GetTemplates()
        {
            return new List<AfcTemplateFolder>()
            {
               
            };
        }

        public async Task ImportTemplateAsync(ITemplate template)
        {
            MessageBox.Show("Template imported...");
        }
    }
}
