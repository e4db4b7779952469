/*
 * Contract turning a string into a list of Tag items.
 */
using DraneLix.DTO;
using DraneLix.Managers;
using System.Text.Json;

namespace DraneLix.Services.Tags
{
    public interface IDescriptionTagService
    {
        List<Tag> GetDescriptionTags(string str);
    }
}
