/*
 * Declares a command contract whose single method takes an array of string arguments and returns
 * nothing.
 */
namespace DraneLix.Services
{
    public interface IMutexCommand
    {
        void Execute(string[] args);
    }
}
