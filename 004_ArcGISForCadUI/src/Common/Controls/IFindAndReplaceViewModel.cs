/*
 * Defines the state and commands a find-and-replace control drives: search and replace terms,
 * matching options, the current match position, navigation, replacement and exiting.
 */
namespace ArcGISForCad.UI.Common.Controls
{
    internal interface IFindAndReplaceViewModel
    {
        bool IsActive { get; set; }
        int CurrentIndex { get; set; }
        string SearchTerm { get; set; }
        string ReplaceTerm { get; set; }
        bool CaseSensitive { get; set; }
        bool FullMatch { get; set; }
        bool ShouldReplace { get; set; }

        void FindPrevious();
        void FindNext();
        void ReplaceAll();
        void Replace();
        void Exit();
    }
}
