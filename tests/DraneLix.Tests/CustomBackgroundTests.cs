/*
 * Covers CustomBackgroundService importing a picture into the app's data folder and clearing it
 * again, and BackgroundVideoSource falling back to the shipped placeholder. Each test works in a
 * temporary pictures folder of its own, deleted on Dispose.
 */
using DraneLix.Services;
using DraneLix.Utils;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

public class CustomBackgroundTests : IDisposable
{
    private readonly string _pictures = Directory.CreateTempSubdirectory("dranelix-pictures").FullName;
    private readonly CustomBackgroundService _service;

    public CustomBackgroundTests()
    {
        _ = TempAppData.Dir;
        _service = new CustomBackgroundService(NullLogger<CustomBackgroundService>.Instance);
    }

    public void Dispose() => Directory.Delete(_pictures, true);

    [Fact]
    public async Task ImportCopiesIntoTheDataFolderAndClearRemovesTheCopy()
    {
        var source = Path.Combine(_pictures, "sunset.png");
        // The copy is checked byte for byte against these three bytes.
        File.WriteAllBytes(source, [1, 2, 3]);

        var imported = await _service.ImportBackgroundAsync(source);

        Assert.NotNull(imported);
        // The imported path lies under the data folder, not in the pictures folder.
        Assert.StartsWith(AppPaths.GetDataDir(), imported);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(imported));

        _service.ClearCustomBackgrounds();

        Assert.False(File.Exists(imported));
        // Clearing removes only the copy. The source picture stays.
        Assert.True(File.Exists(source));
    }

    [Fact]
    public async Task UnsupportedFileIsRefused()
    {
        var source = Path.Combine(_pictures, "notes.txt");
        File.WriteAllText(source, "text");

        // A .txt file is refused, and import returns null.
        Assert.Null(await _service.ImportBackgroundAsync(source));
    }

    [Fact]
    public void VideoAndImageModesFindTheShippedPlaceholder()
    {
        // The tuple is the placeholder Uri followed by two false flags, in the shape that
        // ResolveBackground returns.
        var placeholder = (new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Fon.png")), false, false);

        // With no custom path, both default modes resolve to the same placeholder image.
        Assert.Equal(placeholder, BackgroundVideoSource.ResolveBackground(BackgroundVideoSource.ModeDefaultImage, null));
        Assert.Equal(placeholder, BackgroundVideoSource.ResolveBackground(BackgroundVideoSource.ModeDefaultVideo, null));
    }
}
