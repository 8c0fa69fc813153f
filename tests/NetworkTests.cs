using System.Linq;
using Xunit;

/// <summary>
/// The example's --client run: a host with a modded and an unmodded remote client in one process, hits on the host,
/// the host's half-second sync, and a modded client's blast attack report.
/// </summary>
public class NetworkTests
{
    static readonly string output = Example.Run("--client");

    static string[] Items(string side) => Example.Section(output, "Host player's items, as each side reads them")
        .Where(a => a.StartsWith(side + " ITEM_")).Select(a => a.Substring(side.Length)).ToArray();

    [Fact]
    public void ModdedClientReadsTheHostsFigures()
    {
        Assert.Contains(" ITEM_DAGGER_NAME: Damage dealt: <style=cIsDamage>150</style> (NaN)", Items("host"));
        Assert.Equal(Items("host"), Items("modded client"));
    }

    [Fact]
    public void OnlyTheModdedClientIsATarget()
    {
        Assert.Contains("host's targets: connections 1; unmodded client is connection 2", Example.Section(output, "Handshake"));
        Assert.Equal(new[] { " ITEM_DAGGER_NAME: ", " ITEM_MEDKIT_NAME: ", " ITEM_MISSILE_NAME: " }, Items("unmodded client"));
    }

    [Fact]
    public void ClientBlastSourceReachesTheHost()
    {
        Assert.Contains("host's CmdBlastAttack ran BlastAttack.PerformDamageServer with source: ITEM_MISSILE_NAME", Example.Section(output, "Client blast attack"));
    }
}
