/*
 * Server operating system tag; Unknown is the default, zero value.
 */
namespace DraneLix.Servers;

public enum ServerOs
{
    Unknown,
    Windows,
    Linux
}
