using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>
    /// The game's own clock for everything that moves on screen: real seconds, untouched by
    /// hit-stop, slow motion or pause (the game applies those itself, see GameRoot.Update).
    /// The engine advances it; nothing has to tick it.
    /// </summary>
    public static class Clock
    {
        /// <summary>Seconds since the game started.</summary>
        public static float Now => Time.unscaledTime;
        /// <summary>Seconds the last frame took.</summary>
        public static float Delta => Time.unscaledDeltaTime;
    }
}
