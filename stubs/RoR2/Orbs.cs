// Stand-in for the game's orbs (RoR2.Orbs in RoR2.dll), declared without the fields the patcher adds.
// Their arrival methods are only IL-hooked: the stand-in game has none of the game's IL.
namespace RoR2.Orbs
{
    public class Orb
    {
        public virtual void OnArrival()
        {
        }
    }

    public class GenericDamageOrb : Orb
    {
    }

    public class DevilOrb : Orb
    {
    }

    public class BounceOrb : Orb
    {
    }

    public class HealOrb : Orb
    {
    }

    public class LightningOrb : Orb
    {
    }

    public class VoidLightningOrb : Orb
    {
        public void Strike()
        {
        }
    }

    public class VineOrb : Orb
    {
        public struct SplitDebuffInformation
        {
            public UnityEngine.GameObject attacker;
        }
    }

    public class LightningStrikeOrb : Orb
    {
    }

    public class SimpleLightningStrikeOrb : Orb
    {
    }

    public class ChainGunOrb : Orb
    {
    }

    public class MicroMissileOrb : Orb
    {
    }

    public class MissileVoidOrb : Orb
    {
    }

    public class GoldOrb : Orb
    {
        public uint goldAmount;
    }

    public class VendingMachineOrb : Orb
    {
    }

    public class VileCenserTendrilOrb : Orb
    {
        public void SendTendril()
        {
        }
    }
}
