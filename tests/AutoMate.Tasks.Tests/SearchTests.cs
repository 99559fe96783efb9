/*
 * Drives TextSearcher and XMLSearcher through SetSearchText, repeated Find, Replace, Reset and
 * SwitchDirection, checking LocationIndex and SearchText after each step. SetSearchText must come
 * first, and its second argument starts the search from the end. The traces show that Find's
 * second flag turns on regex, the third searches backward, the fourth ignores case and the fifth
 * matches whole words only. XMLSearcher searches attribute values, element text and comments, and
 * it rejects text that does not parse.
 */
using System;
using System.Collections.Generic;
using AutoMate.Tasks.Search;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// Collects each match position until Find fails, so the searcher must stop reporting
        /// matches once it passes the last one.
        /// </summary>
        static List<int> FindAll(ISearcher searcher, Func<bool> find)
        {
            var found = new List<int>();
            while (find())
                found.Add(searcher.LocationIndex);
            return found;
        }

        [Fact]
        public void TextSearcherFindsForwardBackwardAndWholeWords()
        {
            var searcher = new TextSearcher();
            searcher.SetSearchText("Cat scatter cat", false);
            // Ignoring case, "cat" is found in "Cat" at 0, inside "scatter" at 5 and at 12.
            Assert.Equal(new[] { 0, 5, 12 }, FindAll(searcher, () => searcher.Find("cat", false, false, true, false)));

            searcher.Reset();
            // Case-sensitive whole words leave only the lone lowercase "cat" at 12.
            Assert.Equal(new[] { 12 }, FindAll(searcher, () => searcher.Find("cat", false, false, false, true)));

            searcher.SetSearchText("Cat scatter cat", true);
            // Starting from the end with case kept, the matches come at 12 and then 5, and "Cat"
            // at 0 is skipped.
            Assert.Equal(new[] { 12, 5 }, FindAll(searcher, () => searcher.Find("cat", false, true, false, false)));

            searcher.SetSearchText("Cat scatter cat", false);
            Assert.True(searcher.Find("s\\w+r", true, false, false, false));
            // The regex matches "scatter", starting at 4 with length 7.
            Assert.Equal((4, 7), (searcher.LocationIndex, searcher.MatchLength));

            // Plain text is matched as it is written, also for whole words.
            searcher.SetSearchText("a+b ab f(x a+b", false);
            // "a+b" is taken literally: it matches at 0 and 11 but not "ab" at 4.
            Assert.Equal(new[] { 0, 11 }, FindAll(searcher, () => searcher.Find("a+b", false, false, false, true)));
            searcher.Reset();
            // "f(x" is not a valid regex, but it is found as plain text.
            Assert.True(searcher.Find("f(x", false, false, false, true));
        }

        [Fact]
        public void TextSearcherSwitchesDirectionPastTheLastMatch()
        {
            var searcher = new TextSearcher();
            searcher.SetSearchText("Cat scatter cat", false);
            searcher.Find("cat", false, false, true, false);
            searcher.Find("cat", false, false, true, false);
            Assert.Equal(5, searcher.LocationIndex);

            searcher.SwitchDirection();
            // After the switch, the backward search from 5 reaches the match at 0.
            Assert.True(searcher.Find("cat", false, true, true, false));
            Assert.Equal(0, searcher.LocationIndex);

            // New text leaves no match behind to replace or step over.
            searcher.SetSearchText("a cat", true);
            searcher.SwitchDirection();
            Assert.False(searcher.Replace("dog"));
            Assert.True(searcher.Find("cat", false, true, true, false));
            Assert.Equal(2, searcher.LocationIndex);
        }

        [Fact]
        public void TextSearcherReplacesEachMatchAndGoesOnAfterIt()
        {
            var searcher = new TextSearcher();
            searcher.SetSearchText("cat and cat", false);
            Assert.False(searcher.Replace("dog"));

            var replaced = 0;
            while (searcher.Find("cat", false, false, false, false))
            {
                // The search resumes after "cats", so the inserted text, which holds "cat", is not
                // found again and the loop ends after two replacements.
                Assert.True(searcher.Replace("cats"));
                replaced++;
            }

            Assert.Equal(2, replaced);
            Assert.Equal("cats and cats", searcher.SearchText);
            Assert.False(searcher.Replace("dog"));

            // Backwards, the search goes on before the inserted text, and ends at the start.
            searcher.SetSearchText("cat and cat", true);
            // The bound of 3 stops the loop if a replacement were found again.
            for (replaced = 0; replaced < 3 && searcher.Find("cat", false, true, false, false); replaced++)
                Assert.True(searcher.Replace("cats"));
            Assert.Equal(2, replaced);
            Assert.Equal("cats and cats", searcher.SearchText);
        }

        [Fact]
        public void XmlSearcherFindsAndReplacesInEscapedAttributes()
        {
            var searcher = new XMLSearcher();
            Assert.True(searcher.SetSearchText("<AMVARIABLE NAME=\"a &amp; b\" VALUE=\"b\" />", false));

            Assert.True(searcher.Find("&amp; b", false, false, false, false));
            // Positions count in the escaped markup: "&amp;" starts at 20 in the whole string.
            Assert.Equal(20, searcher.LocationIndex);
            Assert.True(searcher.Replace("&amp; bee"));
            Assert.Equal("<AMVARIABLE NAME=\"a &amp; bee\" VALUE=\"b\" />", searcher.SearchText);

            Assert.True(searcher.Find("b", false, false, false, false));
            // After the replacement, the search goes on past "bee" and finds the VALUE attribute's
            // "b", the last one in the string.
            Assert.Equal(searcher.SearchText.LastIndexOf('b'), searcher.LocationIndex);
            Assert.False(searcher.Find("b", false, false, false, false));
            // Further finds keep failing rather than wrapping round.
            Assert.False(searcher.Find("b", false, false, false, false));
            // Text that is not well-formed markup is rejected.
            Assert.False(searcher.SetSearchText("<AMVARIABLE", false));

            // Backwards, a replacement that holds the pattern is not found again.
            searcher.SetSearchText("<A B=\"x\" C=\"x\" />", true);
            var replaced = 0;
            for (; replaced < 3 && searcher.Find("x", false, true, false, false); replaced++)
                Assert.True(searcher.Replace("xx"));
            Assert.Equal(2, replaced);
            Assert.Equal("<A B=\"xx\" C=\"xx\" />", searcher.SearchText);
            Assert.False(searcher.Find("x", false, true, false, false));

            // New text leaves no match behind to replace or step over.
            searcher.SetSearchText("<A />", false);
            Assert.False(searcher.Replace("y"));
            searcher.SwitchDirection();
            Assert.Equal("<A />", searcher.SearchText);
        }

        [Fact]
        public void XmlSearcherMatchesPlainWholeWordsAndStepsOverRegexMatches()
        {
            var searcher = new XMLSearcher();
            searcher.SetSearchText("<A B=\"a+b ab\" />", false);
            Assert.True(searcher.Find("a+b", false, false, false, true));
            // Offsets count from the start of the markup, so the first character of B's value is
            // at 6.
            Assert.Equal(6, searcher.LocationIndex);

            searcher.SetSearchText("<A B=\"a xaaa\" />", false);
            // A regex match steps over the whole "aaa" at 9, so there are no matches at 10 or 11.
            Assert.Equal(new[] { 6, 9 }, FindAll(searcher, () => searcher.Find("a+", true, false, false, false)));
            searcher.SetSearchText("<A B=\"a xaaa\" />", false);
            searcher.Find("a+", true, false, false, false);
            searcher.Find("a+", true, false, false, false);
            searcher.SwitchDirection();
            Assert.True(searcher.Find("a+", true, true, false, false));
            Assert.Equal(6, searcher.LocationIndex);
        }

        [Fact]
        public void XmlSearcherFindsInElementTextAndComments()
        {
            var searcher = new XMLSearcher();
            searcher.SetSearchText("<AMMESSAGEBOX>say hello</AMMESSAGEBOX>", false);
            Assert.True(searcher.Find("hello", false, false, false, false));
            // Offset 18 is the 14 characters of the start tag plus "say ".
            Assert.Equal(18, searcher.LocationIndex);
            Assert.True(searcher.Replace("bye"));
            Assert.Equal("<AMMESSAGEBOX>say bye</AMMESSAGEBOX>", searcher.SearchText);

            searcher.SetSearchText("<!--check the total-->", false);
            Assert.True(searcher.Find("total", false, false, false, false));
            // In a comment, the position counts within the comment text, giving 10 rather than an
            // offset from the start of the markup.
            Assert.Equal("check the total".IndexOf("total"), searcher.LocationIndex);

            // A child's text is one token, and an element with no content is searched too.
            Assert.True(searcher.SetSearchText("<A><B><D>hi</D></B><C></C></A>", false));
            // "hi" is found once, although it also lies in the text of D's parent elements.
            Assert.Single(FindAll(searcher, () => searcher.Find("hi", false, false, false, false)));
        }
    }
}
