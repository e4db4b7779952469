/*
 * Checks the registry entries that AppAdminSetuper.exe writes for the dzal URL scheme, by running
 * it under Mono with the registry redirected to a temporary folder. RunSetuper starts the process
 * and returns its exit code. ReadValue then walks the key folders below ClassesRoot and reads one
 * named value from values.xml. The folder is deleted on Dispose.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace DraneLix.Tests;

/// <summary>
/// Runs the built AppAdminSetuper.exe under Mono, whose registry is a folder of files that
/// MONO_REGISTRY_PATH points at.
/// </summary>
public class AppAdminSetuperTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from an empty registry
    /// folder of its own.
    /// </summary>
    private readonly string _registry = Directory.CreateTempSubdirectory("dzal-registry").FullName;

    public void Dispose() => Directory.Delete(_registry, true);

    [Fact]
    public void RegistersDzalProtocolForTheGivenExe()
    {
        const string exe = @"C:\Games\Drane Lix\DraneLix.exe";

        // The path is quoted so that its spaces keep it as one argument.
        Assert.Equal(0, RunSetuper($"\"{exe}\""));

        Assert.Equal("URL:DayZ Launcher Protocol", ReadValue(@"dzal", ""));
        Assert.Equal("", ReadValue(@"dzal", "URL Protocol"));
        // The icon value is the quoted exe followed by icon index 1.
        Assert.Equal($"\"{exe}\",1", ReadValue(@"dzal\DefaultIcon", ""));
        Assert.Equal($"\"{exe}\" \"%1\"", ReadValue(@"dzal\shell\open\command", ""));
    }

    [Fact]
    public void WritesNothingWithoutArgument()
    {
        Assert.Equal(0, RunSetuper(""));

        // With no argument, the scheme's key folder must not exist at all.
        Assert.False(Directory.Exists(Path.Combine(_registry, "ClassesRoot", "dzal")));
    }

    private int RunSetuper(string arguments)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "AppAdminSetuper.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false };
        start.Environment["MONO_REGISTRY_PATH"] = _registry;
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Mono keeps each key as a folder (names compared without case) with its values in values.xml.
    /// </summary>
    private string? ReadValue(string key, string name)
    {
        var dir = Path.Combine(_registry, "ClassesRoot");
        foreach (var part in key.Split('\\'))
        {
            // Single throws when a key part is missing or matches two folders, and that fails the
            // test.
            dir = Directory.GetDirectories(dir)
                .Single(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
        }

        // The empty name that the tests pass for a key's default value is compared as it is
        // against each value's name attribute.
        return XDocument.Load(Path.Combine(dir, "values.xml")).Root!.Elements("value")
            .Single(v => (string?)v.Attribute("name") == name).Value;
    }
}
