/*
 * Crosshair tag kinds; NoCrosshair is zero, so default values use it.
 */
namespace DraneLix.DTO;

public enum TagType
{
    NoCrosshair = 0,
    MustCrosshair = 1
}
