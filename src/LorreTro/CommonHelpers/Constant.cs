using System;

namespace LorreTro.CommonHelpers
{
    /// <summary>
    /// Values shared by the service and its parts.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// The VM id that stands for every VM.
        /// </summary>
        public static readonly Guid AllMachinesId = Guid.Empty;
    }
}
