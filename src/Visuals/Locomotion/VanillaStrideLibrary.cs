/*
 * Holds one shared NativeStrideLibrary for each donor and gait, each configured by its constructor
 * flags. Mercenary is the default library, reached through Source, Ready and Load.
 */
using System.Collections;

namespace RiskOfInvincible.Visuals.Locomotion {
    /// <summary>Samples the installed Mercenary strafing locomotion into a reusable phase-indexed stride cycle.</summary>
    public static class VanillaStrideLibrary {
        public const string DonorName = "Mercenary";
        /// <summary>
        /// The default library is private, so callers reach it only through the members below.
        /// </summary>
        static readonly NativeStrideLibrary Mercenary = new NativeStrideLibrary(DonorName);
        /// <summary>
        /// Native libraries that fail to sample fall back to this instance, loading it and copying
        /// its cycles.
        /// </summary>
        public static readonly NativeStrideLibrary Commando = new NativeStrideLibrary("Commando", commando: true);
        public static readonly NativeStrideLibrary CommandoSprint = new NativeStrideLibrary("CommandoSprint", commando: true, sprint: true);
        public static readonly NativeStrideLibrary Railgunner = new NativeStrideLibrary("Railgunner", railgunner: true);
        public static readonly NativeStrideLibrary RailgunnerSprint = new NativeStrideLibrary("RailgunnerSprint", railgunner: true, sprint: true);
        public static readonly NativeStrideLibrary FalseSon = new NativeStrideLibrary("FalseSon", falseSon: true);
        public static readonly NativeStrideLibrary FalseSonSprint = new NativeStrideLibrary("FalseSonSprint", falseSon: true, sprint: true);
        public static ILocomotionStrideSource Source => Mercenary.Source;
        public static bool Ready => Mercenary.Ready;
        /// <summary>
        /// Yields the Mercenary coroutine; the other libraries each load through their own Load.
        /// </summary>
        public static IEnumerator Load() => Mercenary.Load();
    }
}
