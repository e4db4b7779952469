/*
 * Contract to execute a command with the given string arguments.
 */
namespace DraneLix.Services.Mutex;

public interface IMutexCommand
{
    void Execute(string[] args);
}
