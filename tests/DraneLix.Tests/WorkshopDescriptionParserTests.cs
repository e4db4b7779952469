/*
 * Checks image, link and plain-text extraction on one mixed BBCode and HTML description.
 */
using DraneLix.DTO;

namespace DraneLix.Tests;

public class WorkshopDescriptionParserTests
{
    private const string Description =
        "[h1]Trader[/h1]<br>Adds traders.<p>Wiki: [url=https://example.com/wiki?a=1&amp;b=2]here[/url].</p>" +
        "<img src=\"https://cdn.example.com/one.png\">[img]https://cdn.example.com/two.jpg[/img]" +
        "Discord: https://discord.example.com/invite, logo https://cdn.example.com/one.png";

    [Fact]
    public void ReadsImagesLinksAndPlainText()
    {
        var images = WorkshopDescriptionParser.ExtractImageUrls(Description, "https://cdn.example.com/preview.jpg");
        var links = WorkshopDescriptionParser.ExtractLinkUrls(Description, images);
        var text = WorkshopDescriptionParser.ToPlainText(Description, images);

        // The preview comes first, then one.png and two.jpg; the repeated bare one.png is not
        // added again.
        Assert.Equal(["https://cdn.example.com/preview.jpg", "https://cdn.example.com/one.png",
            "https://cdn.example.com/two.jpg"], images);
        // The &amp; in the url tag decodes to &, and the bare one.png is left out because it is
        // already an image.
        Assert.Equal(["https://example.com/wiki?a=1&b=2", "https://discord.example.com/invite"], links);
        Assert.Equal(string.Join(Environment.NewLine, "Trader", "Adds traders.Wiki: here.", "",
            "Discord: https://discord.example.com/invite, logo"), text);
        // At a width of 6, traders. is longer than the width yet stays whole on its own line.
        Assert.Equal(string.Join(Environment.NewLine, "Adds", "traders."),
            WorkshopDescriptionParser.WrapByWords("Adds traders.", 6));
    }
}
