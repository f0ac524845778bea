/*
 * Converts material quantities into quality-0 units, each quality step worth four of the one
 * below.
 */
using System;

namespace RokAccountNotes.Services;

public static class MaterialUnits
{
    /// <summary>
    /// Quality 3 gives 64, so 2 units equal 128. Any other quality throws.
    /// </summary>
    public static int GrayFactor(int quality) => quality switch
    {
        0 => 1,
        1 => 4,
        2 => 16,
        3 => 64,
        4 => 256,
        _ => throw new ArgumentOutOfRangeException(nameof(quality)),
    };

    public static double ToGray(double quantity, MaterialQuality quality) => quantity * GrayFactor((int)quality);
}
