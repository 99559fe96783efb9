/*
 * Finds and replaces text in a single plain string, one match at a time, searching forward or
 * backward. SetSearchText loads the string and resets the cursor. Each Find searches from
 * m_LastOccurrencePosition, reports LocationIndex and MatchLength, and moves the cursor past the
 * match in the current direction. Replace edits the last match and moves the cursor past the
 * inserted text.
 */
using System;
using System.Text.RegularExpressions;

namespace AutoMate.Tasks.Search
{
    public class TextSearcher : ISearcher
    {
        private Boolean m_IsSearchUp = false;
        /// <summary>
        /// The cursor is the start offset when searching forward and the exclusive end when
        /// searching backward. The value int.MaxValue means "end of text" until Find clamps it to
        /// the length.
        /// </summary>
        private int m_LastOccurrencePosition = 0;
        private Boolean m_LastMatchFound = false;
        public string SearchText
        {
            get;
            private set;
        }

        public int LocationIndex
        {
            get;
            private set;
        }

        public int MatchLength
        {
            get;
            private set;
        }

        /// <summary>
        /// Puts the cursor at the start for a forward search, or at int.MaxValue (read as the end)
        /// for a backward search.
        /// </summary>
        public void Reset()
        {
            if (m_IsSearchUp)
            {
                m_LastOccurrencePosition = int.MaxValue;
            }
            else
            {
                m_LastOccurrencePosition = 0;
            }
        }

        /// <summary>
        /// Uses the old direction, so it must be called before the next Find flips direction. It
        /// steps the cursor back over the last match, or ahead over it, so the other direction does
        /// not return that match again. Example: forward, a 3-character match at 10 leaves the
        /// cursor at 13. Switching sets it to 10, so a backward search of the first 10 characters
        /// skips the match.
        /// </summary>
        public void SwitchDirection()
        {
            if (SearchText != null)
            {
                if (!m_IsSearchUp && m_LastOccurrencePosition != int.MaxValue && m_LastOccurrencePosition > MatchLength)
                {
                    m_LastOccurrencePosition -= MatchLength;
                }
                else if (m_IsSearchUp && m_LastOccurrencePosition != 0 && m_LastOccurrencePosition != int.MaxValue && m_LastOccurrencePosition + MatchLength + 1 < SearchText.Length)
                {
                    m_LastOccurrencePosition += MatchLength;
                }
            }
        }

        /// <summary>
        /// Always returns true. Stores the text as given and resets the cursor for the requested
        /// direction.
        /// </summary>
        public Boolean SetSearchText(String fulltext, Boolean isSearchUp)
        {
            m_IsSearchUp = isSearchUp;
            SearchText = fulltext;
            m_LastMatchFound = false;
            Reset();
            return true;
        }

        public Boolean Find(String text, Boolean regex, Boolean backwards, Boolean ignorecase, Boolean wholewords)
        {
            m_IsSearchUp = backwards;
            // Clamps the cursor to the text length so that Substring and IndexOf stay in range
            // when the cursor is past the end or still holds int.MaxValue.
            if (!m_IsSearchUp && m_LastOccurrencePosition > SearchText.Length)
            {
                m_LastOccurrencePosition = SearchText.Length;
            }
            else if (m_IsSearchUp && m_LastOccurrencePosition == int.MaxValue)
            {
                m_LastOccurrencePosition = SearchText.Length;
            }

            if (wholewords)
            {
                // Wraps the pattern in whitespace or edge lookarounds; plain text is escaped first,
                // so its regex characters match themselves.
                text = String.Format("(?:(?<=^|\\s)(?=\\S)|(?<=\\S|^)(?=\\s)){0}(?:(?<=\\S)(?=\\s|$)|(?<=\\s)(?=\\S|$))", regex ? text : Regex.Escape(text));
                regex = true;
            }
            int index = -1;
            // LocationIndex stays -1 when nothing is found.
            LocationIndex = MatchLength = -1;
            if (regex)
            {
                Match m;
                if (m_IsSearchUp)
                {
                    // A backward search looks only at the text before the cursor, and RightToLeft
                    // returns the last match there, so m.Index is already absolute.
                    String newtext = SearchText.Substring(0, m_LastOccurrencePosition);
                    m = Regex.Match(newtext, text, RegexOptions.RightToLeft | (ignorecase ? RegexOptions.IgnoreCase : RegexOptions.None));
                }
                else
                {
                    // A forward search runs on the tail starting at the cursor, so its index is
                    // shifted by the cursor below to become absolute.
                    m = Regex.Match(SearchText.Substring(m_LastOccurrencePosition), text, ignorecase ? RegexOptions.IgnoreCase : RegexOptions.None);
                }
                if (m.Success)
                {
                    index = m_IsSearchUp ? m.Index : m.Index + m_LastOccurrencePosition;
                    MatchLength = m.Value.Length;
                    // Moves the cursor to the match start when going backward, or to the match end
                    // when going forward. Example: forward from 0 with "cat" found at 4 sets the
                    // cursor to 7.
                    m_LastOccurrencePosition = m_IsSearchUp ? index : index + MatchLength;
                }
            }
            else
            {
                // Plain search compares with the invariant culture, ignoring case when asked.
                // Going backward, it uses LastIndexOf on the prefix before the cursor.
                index = m_IsSearchUp ? SearchText.Substring(0, m_LastOccurrencePosition).LastIndexOf(text, ignorecase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture) : SearchText.IndexOf(text, m_LastOccurrencePosition, ignorecase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
                MatchLength = text.Length;
                if (index != -1)
                    m_LastOccurrencePosition = m_IsSearchUp ? index : index + MatchLength;
            }

            m_LastMatchFound = index != -1;
            if (index != -1)
            {
                LocationIndex = index;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Replaces the last match in SearchText; false when the last Find found nothing.
        /// </summary>
        public Boolean Replace(String replacement)
        {
            if (m_LastMatchFound)
            {
                // Example: for "a cat" with a match at 2 of length 3, replacing with "dog" gives
                // "a dog", and a forward search resumes at 5.
                SearchText = SearchText.Substring(0, LocationIndex) + replacement + SearchText.Substring(LocationIndex + MatchLength);
                m_LastMatchFound = false;
                // Resumes past the inserted text, after it going forward and before it going
                // backward, so a replacement that contains the pattern is not matched again.
                m_LastOccurrencePosition = m_IsSearchUp ? LocationIndex : LocationIndex + replacement.Length;
                return true;
            }

            MatchLength = LocationIndex = -1;
            return false;
        }
    }
}
