using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using ArcGISForCad.App;
using System.Windows.Forms;

namespace ArcGISForCad.WebView2 {
    /// <summary>
    /// Creates the shared WebView2 environment whose user data lives in the add-in's app-data
    /// folder; callers must treat a null result as "no browser available".
    /// </summary>
    internal class AfcWebView2Environment {
        public static async Task<CoreWebView2Environment> CreateAsync() {
            try {
                var wv2Cachefolder = AfcEnvironment.AfaAppDataFolderPath;
                var cenv = await CoreWebView2Environment.CreateAsync(null, wv2Cachefolder, null);
                if (cenv is null) {
                    MessageBox.Show(Resources.Localization.Strings.WebView2_RunTimeError, Resources.Localization.Strings.Application_Name, MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                return cenv;
            }
            catch (Exception) {
                // Any failure, including a missing runtime, yields null without a message box.
                return null;
            }
        }

        public static Uri BlankPage => new Uri("about:blank");
    }
}
