using System.Diagnostics;
using DraneLix.Services;

namespace DraneLix.Tests;

/// <summary>
/// ArgumentsService reads the arguments of its own process, so each case starts this assembly as a
/// process of its own with the argument under test (see Program).
/// </summary>
public class ConnectByAddressTests
{
    [Theory]
    [InlineData("--connect1.2.3.4:2302", "1.2.3.4:2302")]
    [InlineData("--connect 1.2.3.4:2302", "1.2.3.4:2302")]
    [InlineData("dzal://connect/1.2.3.4:2302", "1.2.3.4:2302")]
    [InlineData("dzal://connect/1.2.3.4", "")]
    [InlineData("dzal://connect/host:2302", "")]
    public void ArgumentsServiceReadsTheConnectAddress(string argument, string address)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.ArgumentList.Add("--other");
        // A space separates arguments: "--connect 1.2.3.4:2302" is passed as two.
        foreach (var part in argument.Split(' ')) start.ArgumentList.Add(part);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(address, output);
    }
}

/// <summary>
/// Run by ArgumentsServiceReadsTheConnectAddress, not by the test runner: prints the address that
/// ArgumentsService reads from this process's arguments.
/// </summary>
public static class Program
{
    public static void Main() => Console.Write(new ArgumentsService().ServerAddress);
}
