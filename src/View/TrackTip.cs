namespace Rogue.View
{
    public static class TrackTip
    {
        /// <summary>A thing just unlocked: marked new, so the ledger and home map flag it until
        /// it has been looked at (as GameRoot.QueueUnlock does for the unlocks of a run).</summary>
        public static void Notify(string id) => Meta.MarkFresh("item:" + id);
    }
}
