using Rogue.Sim;

namespace Rogue.View
{
    public static class Save
    {
        /// <summary>Whether the item is open to the player: its deed done, its biome beaten, or
        /// no lock on it at all (the same rule the runs draw their items by).</summary>
        public static bool Discovered(string id) => !Content.Locked(id);
    }
}
