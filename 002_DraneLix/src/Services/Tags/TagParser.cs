/*
 * Finds every "#token" in a string, strips the leading '#', and keeps only tokens that TagMatches
 * knows, in order of appearance. For example, "PvP #+ch #foo #+ch" yields two MustCrosshair tags,
 * because duplicates are not removed.
 */
using DraneLix.DTO;
using System.Text.RegularExpressions;

namespace DraneLix.Services.Tags
{
    public class TagParser : ITagParser
    {
        public const string REGEX_PATTERN = @"#([+-]?[\p{L}\p{N}_-]+)";
        public List<Tag> ParseTags(string str)
        {
            var tags = new List<DraneLix.DTO.Tag>();
            var matches = Regex.Matches(str, REGEX_PATTERN);
            if (matches.Count == 0)
            {
                return tags;
            }

            foreach (Match match in matches)
            {
                var tag = DraneLix.Services.Tags.TagMatches.GetMatchTag(match.Value.TrimStart('#'));
                if (tag == null)
                {
                    continue;
                }

                tags.Add(tag.Value);

            }
            return tags;

        }
    }
}
