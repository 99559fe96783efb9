/*
 * Holds one match: the token index, the start and length within that token, and the absolute
 * offset.
 */
namespace AutoMate.Tasks.Search
{
    public class MatchRecord
    {
        public int TokenIndex { get; set; }
        public int StartPosition { get; set; }
        public int Length { get; set; }
        public int GlobalOffset { get; set; }
    }
}
