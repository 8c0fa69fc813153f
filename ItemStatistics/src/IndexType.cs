/*
 * The kinds of source an Index names, and the numbers of the misc and base-item sources. An Index
 * hashes as its kind in the low 16 bits and its number in the high 16, so GuiManager's default
 * ids 3 and 33 are the first skill slot and the first player of the global view.
 */
namespace ItemStatistics
{
    public enum IndexType : short
    {
        None = 0,
        Item = 1,
        Equip = 2,
        SkillSlot = 3,
        Misc = 4,
        Body = 5,
        Tracker = 6,
        BaseItemOrEquipment = 7,
        /// <summary>
        /// A player, numbered by its place in the list of tracked inventories (the global view).
        /// </summary>
        Player = 33,
        Permanent = Player,
    }

    /// <summary>
    /// Tracked sources count from 1; the markers at -2 and -1 are never tracked (Utils.HasIndex).
    /// </summary>
    public enum MiscIndex : short
    {
        FreezeCreditMinionBody = -2,
        Ignore = -1,
        Regen = 1,
        Barrier,
        MinionDamage,
        Shield,
    }

    public enum BaseItemCode : short
    {
        BodyRegen,
        MaxHpIncreaseHeal,
    }
}
