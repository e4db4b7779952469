/*
 * Server operating system kind; Unknown is zero, so default values map to it.
 */
namespace DraneLix.DTO;

public enum ServerOs
{
    Unknown = 0,
    Windows = 1,
    Linux = 2
}
