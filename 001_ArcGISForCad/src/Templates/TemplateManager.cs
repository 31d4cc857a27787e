/*
 * Keeps the list of folders searched for templates. Initialize seeds it from the current session's
 * settings, AddTemplatesPath and RemoveTemplatesPath edit it, and UpdateAppSettings writes it back
 * into the session settings.
 */
using System.Collections.Generic;

namespace ArcGISForCad.Templates
{
    class TemplateManager
    {
        public List<string> TemplatePaths { get; }
        public TemplateManager()
        {
            TemplatePaths = new List<string>();
        }

        public void Initialize()
        {
            // Appends to TemplatePaths without clearing it, so a second call repeats entries. When
            // the settings list is empty, the default templates path is used instead.
            var searchPaths = App.AfcSession.CurrentSession.AppSettings.TemplatePaths;
            if (searchPaths.Count == 0)
            {
                TemplatePaths.Add(App.ApplicationSettings.DefaultTemplatesPath);
                return;
            }

            TemplatePaths.AddRange(searchPaths);
        }

        /// <summary>
        /// Both edits use case-sensitive string equality, so paths differing only in case count as
        /// distinct.
        /// </summary>
        internal bool AddTemplatesPath(string path)
        {
            if (TemplatePaths.Contains(path))
            {
                return false;
            }

            TemplatePaths.Add(path);
            return true;
        }

        internal bool RemoveTemplatesPath(string path)
        {
            if (!TemplatePaths.Contains(path))
            {
                return false;
            }

            TemplatePaths.Remove(path);
            return true;
        }


        /// <summary>
        /// Replaces the settings list contents with the current paths; until this runs, adds and
        /// removes affect only this object.
        /// </summary>
        public void UpdateAppSettings()
        {
            App.AfcSession.CurrentSession.AppSettings.TemplatePaths.Clear();
            App.AfcSession.CurrentSession.AppSettings.TemplatePaths.AddRange(TemplatePaths);
        }
    }
}
