using System;
using System.Windows.Input;
using ArcGISForCad.Common;

namespace ArcGISForCad.UI.Util
{
    /// <summary>
    /// Offers one shared command that starts a system process from its parameter's text and allows
    /// execution for any parameter.
    /// </summary>
    public static class CommandHelper
    {
        private static void _navigateUri(object param)
        {
            // Any exception, including one from a null parameter, is swallowed, so a bad target
            // does nothing.
            try
            {
                SystemProcess.Start(param.ToString());
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public static ICommand NavigateUri { get; } = new RelayCommand(_navigateUri, x => true);
    }
}
