/*
 * Provides the color-picking delegate that IColorActionService requires; invoking the delegate
 * shows a message box and then returns null instead of a color.
 */
using System.Windows.Forms;
using System.Windows.Media;
using Point = System.Drawing.Point;

using Win32Color = System.Drawing.Color;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System;

namespace ArcGISForCad.Features
{
    public class AfcColorActionService : IColorActionService
    {
        public Func<object> PickColor { get { return this._pickColor; } }

        private object _pickColor()
        {
            MessageBox.Show("PickColor command executed.");
            return null;
        }
    }
}
