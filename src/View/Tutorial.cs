namespace Rogue.View
{
    /// <summary>
    /// The tutorial's task card text for each step World.TutorialStep gives, with {KEY} tokens
    /// that KeyText draws as key art. Null for no step (nothing to show).
    /// </summary>
    public static class Tutorial
    {
        public static string Text(string step)
        {
            // An id not listed here gives null, the same as no step, so a misspelt step shows no
            // card rather than failing.
            switch (step)
            {
                // Braced tokens must be names KeyText knows. Any other text is shown as written.
                case "start_move": return "Walk with {W} {A} {S} {D} and aim with the mouse.";
                case "start_tent": return "Leave camp by the open door. The trail runs east.";
                // The door rule stated here is a promise to the player and should match what the
                // room actually checks.
                case "fight_controls": return "Shoot with {LMB}. Dodge roll with {RMB}: nothing hits you while you roll. The doors open when you have done both.";
                case "fight_cleared": return "Room cleared. The doors open once you have shot and rolled: then ride on.";
                case "fight_waves": return "Reload with {R}. Press {R} again as the marker crosses the mark for a perfect reload.";
                case "fight_tab": return "Hold {TAB} for the map and your gear. The game waits while it is open. The doors open once you have practised the reload.";
                case "chest_key": return "Open chests with {E}. A locked one takes a key.";
                case "secret_wall": return "A cracked wall hides a secret room. Throw dynamite at it with {Q}.";
                case "secret_after": return "Found it. Open every chest here and in the secret room before you move on.";
                case "secret_room": return "Secret rooms keep their loot for those who look. Take it with {E}.";
                case "shop": return "Buy with {E} at the wares. Hold {TAB} to look over your gear before you go.";
                case "boss": return "The boss. Watch for his tell, roll through his shots and keep firing.";
                case "boss_prize": return "He dropped something. Pick it up with {E}, then ride out from the stable.";
            }
            return null;
        }
    }
}
