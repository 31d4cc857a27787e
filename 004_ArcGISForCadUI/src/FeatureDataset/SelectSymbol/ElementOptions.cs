/*
 * Plain data holder: whether an element offers options, plus their list, default and prompt text.
 */
using System.Collections.Generic;

namespace ArcGISForCad.UI.FeatureDataset.SelectSymbol
{
    public class ElementOptions
    {
        public string DefaultOption;
        public IList<string> OptionList;
        public string OptionPrompt;
        public bool SupportsOptions;
    }
}
