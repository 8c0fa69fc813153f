/*
 * The kinds of source an Index names, and the numbers of the misc and base-item sources. An Index
 * hashes as its kind in the low 16 bits and its number in the high 16, so GuiManager's default
 * ids 3 and 33 are the first skill slot and the first permanent entry.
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
        Player = 6,
        Tracker = 7,
        BaseItemOrEquipment = 8,
        Permanent = 33,
    }

    public enum MiscIndex : short
    {
        Regen,
        Barrier,
        MinionDamage,
        Shield,
        Ignore,
        FreezeCreditMinionBody,
    }

    public enum BaseItemCode : short
    {
        BodyRegen,
        MaxHpIncreaseHeal,
    }
}
