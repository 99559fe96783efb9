/*
 * Finds and replaces text inside an XML document one token at a time. A token is an attribute
 * value, or the text of an element that has no child elements. Loading parses the XML, flattens it
 * into tokens in document order, records the start of each line, and resets every token's cursor.
 * Find walks the tokens in the requested direction and maps a hit to its offset in the markup.
 * Replace rewrites the token, then shifts the line starts and the offsets of later tokens on the
 * same line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace AutoMate.Tasks.Search
{
    public class XMLSearcher : ISearcher
    {
        /// <summary>
        /// Tokens in document order. Each token holds its own cursor, offset and direction-change
        /// flag.
        /// </summary>
        private List<SearchToken> m_searchList = new List<SearchToken>();
        /// <summary>
        /// Offset in m_XML where each line starts, indexed by line number minus one.
        /// </summary>
        private List<int> m_linebreaks = new List<int>();
        /// <summary>
        /// The last successful match. It is kept after Replace and used by SwitchDirection and for
        /// the step length of the next Find.
        /// </summary>
        MatchRecord m_LastMatchRecord;
        private XDocument m_document = null;
        /// <summary>
        /// The token being searched. It can end at -1 or at Count after a miss, so Find clamps it
        /// before use.
        /// </summary>
        private int m_currentTokenIndex = -1;
        private Boolean m_LastMatchFound = false;
        private String m_XML;
        private int m_LocationIndex;
        /// <summary>
        /// 18 is the length of the "&lt;comment&gt;&lt;![CDATA[" prefix added by the comment
        /// wrapping. It is subtracted from every reported location.
        /// </summary>
        private int m_CommentOffset = 0;
        private Boolean m_IsSearchUp = false;

        /// <summary>
        /// The offset of the match in SearchText, which is the markup shown without the wrapper
        /// element.
        /// </summary>
        public int LocationIndex
        {
            get
            {
                // account for the <comment> tags
                return m_LocationIndex - m_CommentOffset;
            }

            private set
            {
                m_LocationIndex = value;
            }
        }

        public int MatchLength
        {
            get;
            private set;
        }

        /*
		 *	We add <comment> tags as serializing and deserializing a CDATA section isn't possible
		 */
        public string SearchText
        {
            get
            {
                if (m_document != null)
                {
                    String text = m_document.ToString();
                    if (text.StartsWith("<comment>") && text.EndsWith("</comment>"))
                    {
                        // Strips the 9-character "<comment>" and the 10-character "</comment>", so
                        // the caller sees the CDATA section rather than the wrapper element.
                        text = text.Substring(0, text.Length - 10).Substring(9);
                    }
                    return text;
                }
                else return String.Empty;

            }
            private set
            {
                // Only input that starts with an XML comment is rewritten, and every "!--" and
                // "-->" in it is replaced. Example: <!--x--> becomes
                // <comment><![CDATA[x]]></comment>. A document holding only a comment has no root
                // element to parse.
                if (Regex.IsMatch(value, @"^<!--"))
                {
                    String newstring = value.Replace("!--", "comment><![CDATA[").Replace("-->", "]]></comment>");
                    m_document = XDocument.Parse(newstring, LoadOptions.SetLineInfo);
                    m_XML = newstring;
                    m_CommentOffset = 18;
                }
                else
                {
                    m_document = XDocument.Parse(value, LoadOptions.SetLineInfo);
                    m_XML = value;
                    m_CommentOffset = 0;
                }

                m_searchList.Clear();
                m_linebreaks.Clear();
                m_LastMatchFound = false;
                m_LastMatchRecord = null;
                // The order matters: the tokens must exist before Reset sets their cursors, and
                // the line starts are read from the m_XML assigned above.
                Tokenize(m_document.Root);
                Reset();
                FindLineIndexes();
                if (m_searchList.Count > 0)
                {
                    Debug.WriteLine(m_searchList[0].Text);
                }
                else
                {
                    Debug.WriteLine("No Tokens");
                }
            }
        }

        /// <summary>
        /// Any exception while loading returns false instead of propagating. The search direction
        /// has already been set by then.
        /// </summary>
        public Boolean SetSearchText(String xml, Boolean isSearchUp)
        {
            m_IsSearchUp = isSearchUp;
            try
            {
                SearchText = xml;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts at the last token when going backward or the first when going forward, and sets
        /// each token's cursor to its end or start to match.
        /// </summary>
        public void Reset()
        {
            if (m_IsSearchUp)
            {
                m_currentTokenIndex = m_searchList.Count - 1;
            }
            else
            {
                m_currentTokenIndex = 0;
            }
            for (int i = 0; i < m_searchList.Count; i++)
            {
                if (m_IsSearchUp)
                {
                    m_searchList[i].LastOccurrencePosition = m_searchList[i].Text.Length;
                }
                else
                {
                    m_searchList[i].LastOccurrencePosition = 0;
                }
            }
        }

        /// <summary>
        /// Only flags the token of the last match. Find applies the shift when it next reaches that
        /// token, using the length of the last match.
        /// </summary>
        public void SwitchDirection()
        {
            if (m_LastMatchRecord != null)
            {
                m_searchList[m_LastMatchRecord.TokenIndex].NeedsDirectionChange = true;
            }
        }

        public Boolean Find(String text, Boolean regex, Boolean backwards, Boolean ignorecase, Boolean wholewords)
        {
            // Direction changes step over the last match, by that match's length.
            var length = m_LastMatchRecord != null ? m_LastMatchRecord.Length : 0;
            m_IsSearchUp = backwards;

            //modify the regex to encompass only whole words separated by whitespace:
            if (wholewords)
            {
                text = String.Format("(?:(?<=^|\\s)(?=\\S)|(?<=\\S|^)(?=\\s)){0}(?:(?<=\\S)(?=\\s|$)|(?<=\\s)(?=\\S|$))", regex ? text : Regex.Escape(text));
                regex = true;
            }

            m_LastMatchFound = false;
            LocationIndex = MatchLength = -1;

            if (m_document != null && m_searchList.Count > 0)
            {
                // The step through the token list: +1 going forward, -1 going backward.
                int indexincrement = m_IsSearchUp ? -1 : 1;


                // Before the loop, skip the current token if it is already used up in this
                // direction; a search that ran past either end starts again from the token at
                // that end.
                m_currentTokenIndex = Math.Max(0, Math.Min(m_currentTokenIndex, m_searchList.Count - 1));
                SearchToken st = m_searchList[m_currentTokenIndex];
                if (m_IsSearchUp)
                {
                    if (st.LastOccurrencePosition == 0)
                    {
                        m_currentTokenIndex--;
                    }
                }
                else if (st.LastOccurrencePosition >= st.Text.Length)
                {
                    m_currentTokenIndex++;
                }

                while (m_currentTokenIndex < m_searchList.Count && m_currentTokenIndex >= 0)
                {
                    SearchToken token = m_searchList[m_currentTokenIndex];
                    // Applies a pending switch by moving the cursor over the last match's length.
                    // If that leaves the token, the cursor is set near the other end and the
                    // search moves to the next token. Example: a forward match of 3 characters at
                    // 4 leaves the cursor at 7. Going backward, 7 - 3 gives 4, so that match is
                    // skipped.
                    if (token.NeedsDirectionChange)
                    {
                        if (m_IsSearchUp)
                        {
                            token.LastOccurrencePosition -= length;
                            if (token.LastOccurrencePosition <= 0)
                            {
                                token.LastOccurrencePosition = token.Text.Length - 1;
                                m_currentTokenIndex += indexincrement;
                                continue;
                            }
                        }
                        else
                        {
                            token.LastOccurrencePosition += length;
                            if (token.LastOccurrencePosition >= token.Text.Length)
                            {
                                token.LastOccurrencePosition = 0;
                                m_currentTokenIndex += indexincrement;
                                continue;
                            }
                        }
                        token.NeedsDirectionChange = false;
                    }

                    int index = -1;
                    if (regex)
                    {
                        Match m;
                        if (m_IsSearchUp)
                        {
                            // Searches only before the token's cursor, and RightToLeft finds the
                            // last match there, so its index needs no shift, unlike the forward
                            // tail search.
                            String newtext = token.Text.Substring(0, token.LastOccurrencePosition);
                            m = Regex.Match(newtext, text, RegexOptions.RightToLeft | (ignorecase ? RegexOptions.IgnoreCase : RegexOptions.None));
                        }
                        else
                        {
                            m = Regex.Match(token.Text.Substring(token.LastOccurrencePosition), text, ignorecase ? RegexOptions.IgnoreCase : RegexOptions.None);
                        }
                        if (m.Success)
                        {
                            index = m_IsSearchUp ? m.Index : m.Index + token.LastOccurrencePosition;
                            MatchLength = m.Value.Length;
                            m_searchList[m_currentTokenIndex].LastOccurrencePosition = m_IsSearchUp ? index : index + MatchLength;
                        }
                    }
                    else
                    {
                        // Plain search compares with the invariant culture, optionally ignoring
                        // case, and applies the same cursor rules as the regex branch.
                        index = m_IsSearchUp ? token.Text.Substring(0, token.LastOccurrencePosition).LastIndexOf(text, ignorecase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture) : token.Text.IndexOf(text, token.LastOccurrencePosition, ignorecase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
                        MatchLength = text.Length;
                        if (index != -1)
                            m_searchList[m_currentTokenIndex].LastOccurrencePosition = m_IsSearchUp ? index : index + MatchLength;
                    }

                    if (index != -1)
                    {
                        m_LastMatchFound = true;
                        // Converts the index inside the token into an offset in the markup, made
                        // of the line start, the token column, earlier replacements on that line,
                        // and the growth from escaping.
                        LocationIndex = index + TokenOffset(token, index);
                        // Recorded so that Replace, SwitchDirection and the next Find can still
                        // reach this match after MatchLength and LocationIndex change.
                        m_LastMatchRecord = new MatchRecord { StartPosition = index, Length = MatchLength, TokenIndex = m_currentTokenIndex, GlobalOffset = LocationIndex };
                        return true;
                    }

                    // No hit in this token, so move on. The loop ends past either end of the list,
                    // and the next Find clamps the index back into range.
                    m_currentTokenIndex += indexincrement;
                }
            }

            return false;
        }

        public Boolean Replace(String replacement)
        {
            if (m_LastMatchFound)
            {
                // m_currentTokenIndex still points at the matched token, because Find returns
                // without advancing it.
                SearchToken foundToken = m_searchList[m_currentTokenIndex];
                String tokenText = foundToken.Text;
                String pre = tokenText.Substring(0, m_LastMatchRecord.StartPosition);
                String post = tokenText.Substring(m_LastMatchRecord.StartPosition + m_LastMatchRecord.Length);
                String replacedText = pre + replacement + post;
                // Setting Text writes through to the attribute or element in m_document, so
                // SearchText reflects the change.
                foundToken.Text = replacedText;
                // diff is how much longer the token text became. Example: replacing a 3-character
                // match with 5 characters gives diff 2, which is added to every later line start
                // and to the following tokens on this line.
                var diff = replacement.Length - m_LastMatchRecord.Length;
                UpdateLineIndexes(foundToken.LineNumber, diff);
                // Stops at the first token on another line. Tokens are in document order, so only
                // the tokens right after this one can share its line.
                for (int i = m_currentTokenIndex + 1; i < m_searchList.Count; i++)
                {
                    if (m_searchList[i].LineNumber == foundToken.LineNumber)
                    {
                        m_searchList[i].Offset += diff;
                    }
                    else
                    {
                        break;
                    }
                }
                // Reports the location and length of the replaced match, not of the inserted text.
                LocationIndex = m_LastMatchRecord.GlobalOffset;
                MatchLength = m_LastMatchRecord.Length;
                m_LastMatchFound = false;
                // Resumes past the inserted text, after it going forward and before it going
                // backward, so a replacement that contains the pattern is not matched again.
                m_searchList[m_currentTokenIndex].LastOccurrencePosition = m_IsSearchUp ? m_LastMatchRecord.StartPosition : m_LastMatchRecord.StartPosition + replacement.Length;
                return true;
            }
            else
            {
                MatchLength = LocationIndex = -1;
                return false;
            }

        }

        /// <summary>
        /// Index startline holds line startline + 1, because lines count from one, so only the
        /// lines after startline move.
        /// </summary>
        private void UpdateLineIndexes(int startline, int difference)
        {
            for (int i = startline; i < m_linebreaks.Count; i++)
            {
                m_linebreaks[i] += difference;
            }
        }

        private void FindLineIndexes()
        {
            if (!String.IsNullOrWhiteSpace(m_XML))
            {
                m_linebreaks.Add(0);
                for (int i = m_XML.IndexOf(Environment.NewLine); i > -1; i = m_XML.IndexOf(Environment.NewLine, i + 1))
                {
                    m_linebreaks.Add(i + 1);
                }
            }
        }

        private void Tokenize(XElement root)
        {
            // Attributes are added before the element's children, so tokens follow the order of
            // the markup.
            foreach (XAttribute attrib in root.Attributes())
            {
                m_searchList.Add(new AttributeSearchToken { Attribute = attrib });
            }
            if (root.HasElements)
            {
                foreach (XElement el in root.Elements())
                {
                    Tokenize(el);
                    // Each child's text token follows its attributes; one that holds elements has
                    // none, as its Value is only the text of those elements.
                    if (!el.HasElements && !String.IsNullOrEmpty(el.Value))
                    {
                        m_searchList.Add(new ElementSearchToken { Element = el });
                    }
                }
            }
            // A child's text token is added by its parent's loop above, so only the root adds
            // its own here.
            else if (root.Parent == null && !root.IsEmpty && root.LastNode?.NodeType == XmlNodeType.CDATA)
            {
                m_searchList.Add(new ElementSearchToken { Element = root });
            }
            else if (root.Parent == null && !root.IsEmpty && !String.IsNullOrWhiteSpace(root.Value))
            {
                m_searchList.Add(new ElementSearchToken { Element = root });
            }

        }

        private int TokenOffset(SearchToken token, int index)
        {
            var pre = 0;
            if (token.LineNumber > 0 && m_linebreaks.Count >= token.LineNumber)
            {
                pre = m_linebreaks[token.LineNumber - 1];
            }
            // Counts the '&' characters before the match that do not begin one of the five listed
            // entities. Text already in escaped form therefore adds nothing here, while each plain
            // '&' grows by four characters as "&amp;".
            int plainAmpersandCount = token.Text.Substring(0, index).Count(c => c == '&')
                - Regex.Matches(token.Text.Substring(0, index), "&amp;").Count
                - Regex.Matches(token.Text.Substring(0, index), "&quot;").Count
                - Regex.Matches(token.Text.Substring(0, index), "&apos;").Count
                - Regex.Matches(token.Text.Substring(0, index), "&gt;").Count
                - Regex.Matches(token.Text.Substring(0, index), "&lt;").Count;
            // Each escaped character takes more room in the markup. Example: '"' becomes "&quot;",
            // six characters instead of one, so five are added.
            var returnVal = token.LinePosition + pre + token.Offset + token.Text.Substring(0, index).Count(c => c == '\"') * 5
                + token.Text.Substring(0, index).Count(c => c == '\'') * 5
                + token.Text.Substring(0, index).Count(c => c == '>') * 3
                + token.Text.Substring(0, index).Count(c => c == '<') * 3
                + plainAmpersandCount * 4;
            return returnVal;
        }
    }
}
