// Stand-in for the version class of the service's own assembly, which no registry serves.
// It carries plain version values of its own; the current version is not below the minimums.
using System;

namespace OSIsoft.AF.Service
{
    public static class dcServerCommon
    {
        public static Version MinimumClientCompatabilityVersion => new Version(2, 0, 0, 0);
        public static Version MinimumServerCompatabilityVersion => new Version(2, 0, 0, 0);
        public static Version CurrentServerCompatabilityVersion => new Version(2, 10, 0, 0);
    }
}
