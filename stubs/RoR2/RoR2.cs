// Stand-in for the game's RoR2 namespace (RoR2.dll).
namespace RoR2
{
    public class CharacterMaster
    {
    }

    public class DamageInfo
    {
    }

    public class DotController
    {
        public class DotStack
        {
        }

        public class PendingDamage
        {
        }
    }

    public class BlastAttack
    {
        public struct BlastAttackDamageInfo
        {
        }
    }

    public class BulletAttack
    {
    }

    public class DelayBlast
    {
    }

    public class OverlapAttack
    {
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
    }
}

namespace RoR2.Orbs
{
    public class Orb
    {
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
    }

    public class VineOrb : Orb
    {
        public struct SplitDebuffInformation
        {
        }
    }
}
