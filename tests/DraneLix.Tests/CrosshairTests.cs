/*
 * Round-trips crosshair settings through CrosshairSettingsService: a saved config and custom
 * presets, a share code, and the built-in preset list. Configs are compared through their JSON
 * text, so two separate objects with equal settings match.
 */
using System.Text.Json;
using DraneLix.DTO;
using DraneLix.Services.Crosshair;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraneLix.Tests;

public class CrosshairTests
{
    private readonly CrosshairSettingsService _service;

    public CrosshairTests()
    {
        // The property is read only for what its getter sets up, and this happens before the
        // service is constructed.
        _ = TempAppData.Dir;
        _service = new CrosshairSettingsService(NullLogger<CrosshairSettingsService>.Instance);
    }

    [Fact]
    public async Task SavedConfigAndCustomPresetsLoadBack()
    {
        // Non-default values in several fields make any field that the round trip drops show up as
        // a mismatch.
        var config = new CrosshairConfig { IsEnabled = true, LineColor = "#FF0000", CenterDotShape = "Star", TargetMonitor = 1, ToggleHotkey = "MouseX1" };

        await _service.SaveAsync(config);
        await _service.SaveCustomPresetsAsync([new CrosshairPreset { Name = "Custom 1", Category = "Custom", Config = config }]);

        Assert.Equal(Json(config), Json(await _service.LoadAsync()));
        // Assert.Single also fails if saving added presets beyond the one custom preset.
        var preset = Assert.Single(await _service.LoadCustomPresetsAsync());
        Assert.Equal("Custom 1", preset.Name);
        Assert.Equal(Json(config), Json(preset.Config));
    }

    [Fact]
    public void ShareCodeParsesBackToTheSameConfig()
    {
        var config = new CrosshairConfig { LineColor = "#00FFFF", ShowCircle = true, CircleRadius = 20, Rotation = 45 };

        var code = _service.GenerateShareCode(config);

        Assert.Equal(Json(config), Json(_service.ParseShareCode(code)));
    }

    [Fact]
    public void BrokenShareCodeGivesNull()
    {
        // A string that is not a valid code gives null, not an exception.
        Assert.Null(_service.ParseShareCode("OBNOVEL:not a code"));
    }

    [Fact]
    public void BuiltInPresetsAreWellFormed()
    {
        var presets = CrosshairPresetProvider.GetBuiltInPresets();

        Assert.NotEmpty(presets);
        Assert.All(presets, p =>
        {
            Assert.True(p.IsBuiltIn);
            Assert.NotNull(p.Config);
            Assert.False(string.IsNullOrWhiteSpace(p.Name));
            Assert.False(string.IsNullOrWhiteSpace(p.Category));
        });
        // Names must be unique: the count of distinct names equals the preset count.
        Assert.Equal(presets.Count, presets.Select(p => p.Name).Distinct().Count());
    }

    /// <summary>
    /// A null config serializes as "null", so a load that returns nothing fails the comparison.
    /// </summary>
    private static string Json(CrosshairConfig? config) => JsonSerializer.Serialize(config);
}
