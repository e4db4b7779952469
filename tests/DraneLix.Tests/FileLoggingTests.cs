/*
 * Exercises RotatingFileLoggerProvider: filtering by level, rotation by size with a cap on the
 * number of files, and logging that goes on after another stream held the file exclusively. Tests
 * poll with WaitForText and read through ReadShared, because the provider may still have the file
 * open.
 */
using DraneLix.Logger;
using Microsoft.Extensions.Logging;

namespace DraneLix.Tests;

public class FileLoggingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dranelix-logs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void EntriesGoToTheFileWhichRotatesAtItsSizeLimit()
    {
        var logFile = Path.Combine(_dir, "launcher.log");
        // Information level drops the Debug entry. Each file holds at most 1 MB, and at most two
        // files are kept.
        using (var provider = new RotatingFileLoggerProvider(logFile, LogLevel.Information, maxFileSizeMB: 1, maxLogFiles: 2))
        {
            var logger = provider.CreateLogger("Tests");
            logger.LogDebug("below the level");
            logger.LogInformation("first entry");
            WaitForText(logFile, "first entry");

            // Each entry is over half the 1 MB limit, so each one after the first starts a new file.
            var big = new string('x', 600_000);
            for (var i = 1; i <= 3; i++)
                logger.LogWarning("{Big} #{Number}", big, i);
            // Traced: #2 overflows the first file, which becomes launcher.1.log. #3 rotates again,
            // so the file holding #2 becomes launcher.1.log and the oldest one is dropped.
            WaitForText(logFile, "#3");
        }

        // The using block has ended, so the provider is disposed before these reads.
        var current = ReadShared(logFile);
        Assert.Contains("[Warning] Tests:", current);
        Assert.Contains("#2", ReadShared(Path.Combine(_dir, "launcher.1.log")));
        // Only launcher.log and launcher.1.log remain.
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
        Assert.DoesNotContain("below the level", current + ReadShared(Path.Combine(_dir, "launcher.1.log")));
    }

    [Fact]
    public void LoggingGoesOnAfterTheFileWasLocked()
    {
        var logFile = Path.Combine(_dir, "launcher.log");
        // FileShare.None keeps the provider from opening the file while this stream is open.
        var lockStream = new FileStream(logFile, FileMode.Create, FileAccess.Write, FileShare.None);
        using var provider = new RotatingFileLoggerProvider(logFile);
        var logger = provider.CreateLogger("Tests");
        logger.LogInformation("while locked");
        // Gives the provider time to meet the lock before the lock is released.
        Thread.Sleep(300);
        lockStream.Dispose();

        // Only the entry written after the release is asserted.
        logger.LogInformation("after the lock");
        WaitForText(logFile, "after the lock");

        Assert.Contains("after the lock", ReadShared(logFile));
    }

    /// <summary>
    /// The provider writes on its own thread, and the file may be missing while it rotates.
    /// </summary>
    private static void WaitForText(string path, string text)
    {
        // Up to 100 tries, 50 ms apart, about five seconds in all. It returns without failing and
        // leaves any miss to the assertions.
        for (var i = 0; i < 100; i++)
        {
            // IOException covers a file that is missing during rotation or still locked.
            try { if (ReadShared(path).Contains(text)) return; }
            catch (IOException) { }
            Thread.Sleep(50);
        }
    }

    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // FileShare.ReadWrite allows this read while the provider keeps the file open for writing.
        return new StreamReader(stream).ReadToEnd();
    }
}
