/*
 * Delegates extraction of tags from a description to the injected ITagParser and returns its list
 * unchanged.
 */
using System.Collections.Generic;
using DraneLix.DTO;

namespace DraneLix.Services.Tags
{
    public class DescriptionTagService : DraneLix.Services.Tags.IDescriptionTagService
    {
        private readonly ITagParser _tagParser;
        public DescriptionTagService(ITagParser tagParser)
        {
            _tagParser = tagParser;
        }

        public List<Tag> GetDescriptionTags(string str)
        {
            var tags = _tagParser.ParseTags(str);
            return tags;
        }
    }
}
