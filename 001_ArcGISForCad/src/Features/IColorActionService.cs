using System;

namespace ArcGISForCad.Features
{
    /// <summary>
    /// Lets the user pick a color in the host.
    /// </summary>
    public interface IColorActionService
    {
        Func<object> PickColor { get; }
    }
}
