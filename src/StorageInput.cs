namespace VikingCraftingQuickDeposit
{
    public static class StorageInput
    {
        /// <summary>
        /// Storage keys act only for a living player with no chat, console, text field, menu,
        /// inventory or storage modal open.
        /// </summary>
        public static bool Allowed(bool hasPlayer,bool dead,bool chat,bool console,bool text,bool menu,bool inventory,bool storageModal)
        { return hasPlayer&&!dead&&!chat&&!console&&!text&&!menu&&!inventory&&!storageModal; }
        /// <summary>
        /// The argument is true when a chest's open state and "opened by the local player"
        /// disagree, that is, another player has it open. True when they agree: closed, or open
        /// by this player.
        /// </summary>
        public static bool CombinedOpen(bool openedByAnother)
        { return !openedByAnother; }
    }
}
