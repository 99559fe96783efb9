/*
 * Declares text search with regex, case and whole-word options, plus replace, direction switching
 * and reset.
 */
namespace AutoMate.Tasks.Search
{
    public interface ISearcher
    {
        string SearchText { get; }
        int LocationIndex { get; }
        int MatchLength { get; }
        void SwitchDirection();
        void Reset();

        bool SetSearchText(string text, bool isSearchUp);
        bool Find(string text, bool regex, bool backwards, bool ignorecase, bool wholewords);
        bool Replace(string replacement);
    }
}
