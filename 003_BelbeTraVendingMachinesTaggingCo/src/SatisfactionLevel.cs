/*
 * Five-step rating valued 1 to 5; it has no zero member, so the default value 0 matches no named
 * level.
 */
using System;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    [Serializable]
    public enum SatisfactionLevel
    {
        SatisfactionLevel_1 = 1,
        SatisfactionLevel_2 = 2,
        SatisfactionLevel_3 = 3,
        SatisfactionLevel_4 = 4,
        SatisfactionLevel_5 = 5
    }
}
