using System.Windows.Controls;

namespace ArcGISForCad.UI.Common.Controls
{
    /// <summary>
    /// Button whose face is a vector path (its icon art is left blank).
    /// </summary>
    public class PathButton : Button
    {
    }
}
