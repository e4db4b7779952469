/*
 * Only #-ch and #+ch in the description yield tags, NoCrosshair then MustCrosshair, both with
 * Value true; #pvp and #+ch-x yield none.
 */
using DraneLix.DTO;
using DraneLix.Services.Tags;

namespace DraneLix.Tests;

public class TagParserTests
{
    [Fact]
    public void FindsCrosshairTagsInAServerDescription()
    {
        var tags = new DescriptionTagService(new TagParser())
            .GetDescriptionTags("PvE #-ch #pvp #+ch-x, crosshair on: #+ch");

        Assert.Equal([TagType.NoCrosshair, TagType.MustCrosshair], tags.Select(t => t.Property));
        Assert.All(tags, t => Assert.True(t.Value));
    }
}
