// Tests the ProcChain rules (newest link first, parents left unchanged, Contains, ToString oldest
// first, the empty chain) and the Index rules (equality of kind and number, the DamageSource
// mapping, names of kinds needing no game catalog, hash with kind low and number high).
using System.Linq;
using ItemStatistics;
using RoR2;
using Xunit;

public class ProcChainRulesTests
{
    [Fact]
    public void ChainsPutTheNewestLinkFirstAndLeaveTheirParentAlone()
    {
        Index a = new Index(MiscIndex.Barrier), b = new Index(SkillSlot.Secondary), c = new Index(IndexType.Tracker, 2);
        // Each ProcChain puts its new link in front of its parent, so cba enumerates c, b, a and c
        // becomes its source_index.
        var ab = new ProcChain(b, new ProcChain(a));
        var cba = new ProcChain(c, ab);

        Assert.Equal(new[] { c, b, a }, cba.ToArray());
        // ab still lists only b and a after cba was built on it, so making a chain leaves its
        // parent unchanged.
        Assert.Equal(new[] { b, a }, ab.ToArray());
        Assert.Equal(c, cba.source_index);
        // ToString runs oldest first, joined by " -> "; a Tracker index prints its kind and number
        // as {t:Tracker, i:2}.
        Assert.Equal("Misc.Barrier -> Skill.Secondary -> {t:Tracker, i:2}", cba.ToString());
        Assert.True(cba.Contains(a));
        Assert.False(ab.Contains(c));
        Assert.False(cba.Contains(new Index(MiscIndex.Shield)));

        var empty = ProcChain.empty;
        Assert.True(empty.isEmpty);
        Assert.Equal(Index.none, empty.source_index);
        Assert.Equal(string.Empty, empty.ToString());
        Assert.Empty(empty);
        // The empty chain holds no links, so it does not contain even Index.none.
        Assert.False(empty.Contains(Index.none));
        Assert.Equal(new[] { c }, new ProcChain(c, empty).ToArray());
    }

    [Fact]
    public void IndexIdentityNamesAndDamageSources()
    {
        Assert.NotEqual(new Index(IndexType.Item, 3), new Index(IndexType.Equip, 3));
        Assert.True(new Index(IndexType.None, 5).isNone);
        // isNone looks only at the kind, but equality also compares the number, so (None, 5)
        // differs from Index.none.
        Assert.True(new Index(IndexType.None, 5) != Index.none);

        Assert.Equal(3, (int)new Index(SkillSlot.Primary));
        Assert.Equal(33, (int)new Index(IndexType.Permanent, 0));
        // The kind sits in the low 16 bits and the number in the high 16, so Item number 2 gives 2
        // << 16 | 1 = 0x20001.
        Assert.Equal(0x20001, (int)new Index(IndexType.Item, 2));
        // A number of -1 fills the high half with 0xFFFF.
        Assert.Equal(unchecked((int)0xFFFF0002), new Index(IndexType.Equip, -1).GetHashCode());

        Assert.Equal("None", Index.none.ToString());
        Assert.Equal("None.5", new Index(IndexType.None, 5).ToString());
        Assert.Equal("Skill.Utility", new Index(SkillSlot.Utility).ToString());
        Assert.Equal("Misc.Shield", new Index(MiscIndex.Shield).ToString());

        Assert.Equal(new Index(SkillSlot.Primary), (Index)DamageSource.Primary);
        // Primary paired with another source maps to that other slot.
        Assert.Equal(new Index(SkillSlot.Secondary), (Index)(DamageSource.Primary | DamageSource.Secondary));
        Assert.Equal(new Index(SkillSlot.Utility), (Index)(DamageSource.Primary | DamageSource.Utility));
        Assert.Equal(new Index(SkillSlot.Special), (Index)(DamageSource.Secondary | DamageSource.Special));
        Assert.Equal(Index.none, (Index)DamageSource.NoneSpecified);
        // Secondary with Utility has no mapping, so it gives Index.none.
        Assert.Equal(Index.none, (Index)(DamageSource.Secondary | DamageSource.Utility));
    }
}
