/*
 * Stereo position with three values: Left 0, Center 1, Right 2.
 */
namespace HikariDenwaPbx;

public enum AudioPan
{
    Left = 0,
    Center = 1,
    Right = 2,
}
