/*
 * Parser contract: one method mapping an input string to a Tag list.
 */
namespace DraneLix.Services.Tags
{
    using DraneLix.DTO;

    public interface ITagParser
    {
        List<Tag> ParseTags(string str);
    }
}
