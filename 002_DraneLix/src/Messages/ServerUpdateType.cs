/*
 * Three update kinds with implicit values: Reset 0, Add 1, Remove 2.
 */
namespace DraneLix.Messages;

public enum ServerUpdateType
{
    Reset,
    Add,
    Remove
}
