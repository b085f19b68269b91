/*
 * Declares the controller's touch rotation settings in quarter turns and its disposal.
 */
using System;

namespace MideVioronics.TinyCLR.Drivers.Silead.GSL1680 {
    public partial class GSL1680Controller : IDisposable {
        public enum TouchOrientation {
            Degrees0,
            Degrees90,
            Degrees180,
            Degrees270
        };

        /// <summary>
        /// Only suppresses finalization; this method frees nothing itself.
        /// </summary>
        public void Dispose() => GC.SuppressFinalize(this);
    }
}
