using System.Windows.Controls;

namespace ArcGISForCad.UI.Common.Controls
{
    /// <summary>
    /// Content host whose content is swapped by its owner (AddDataView); shown without animation.
    /// </summary>
    public class TransitioningContentControl : ContentControl
    {
    }
}
