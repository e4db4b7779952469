/*
 * Maps a tag token, the text after '#', to a Tag through a fixed table using the dictionary's
 * default case-sensitive comparison. Only "+ch" and "-ch" are known; any other token yields null.
 */
using System.Collections.Generic;
using DraneLix.DTO;

namespace DraneLix.Services.Tags
{
    public static class TagMatches
    {
        public static DraneLix.DTO.Tag? GetMatchTag(string match)
        {
            if (TagMatchDict.TryGetValue(match, out var tag))
                return tag!;

            return null;
        }

        static Dictionary<string, DraneLix.DTO.Tag> TagMatchDict = new Dictionary<string, DraneLix.DTO.Tag>()
        {
            { "+ch" , new DraneLix.DTO.Tag { Property = TagType.MustCrosshair, Value = true }},
            { "-ch", new DraneLix.DTO.Tag { Property = TagType.NoCrosshair, Value = true } }
        };
    }
}
