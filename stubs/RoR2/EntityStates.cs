// Stand-in for the game's entity states (EntityStates in RoR2.dll): the states the mod hooks or reads, declared
// without the fields the patcher adds. Hooked methods have empty bodies: the stand-in game has no state logic.
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public GameObject gameObject => outer ? outer.gameObject : null;

        public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;

        public SkillLocator skillLocator => gameObject ? gameObject.GetComponent<SkillLocator>() : null;

        public T GetComponent<T>() => gameObject ? gameObject.GetComponent<T>() : default;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        /// <summary>
        /// An empty base body, unlike the game's EntityState, which advances the state's fixedAge
        /// each fixed update.
        /// </summary>
        public virtual void FixedUpdate()
        {
        }
    }

    public class BaseState : EntityState
    {
    }

    public class FrozenState : BaseState
    {
        public static GameObject executeEffectPrefab;

        /// <summary>
        /// The orig at the end of the hook chain runs an empty body, so nothing is frozen, unlike
        /// the game, where this state stops the body from acting.
        /// </summary>
        public override void OnEnter() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<FrozenState>(self => { }), this);

        public override void OnExit() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<FrozenState>(self => { }), this);
    }

    public class GhostUtilitySkillState : BaseState
    {
        public override void FixedUpdate()
        {
        }
    }
}

namespace EntityStates.Drone.DroneCopycat
{
    public class LaserDiscOrb : RoR2.Orbs.Orb
    {
    }

    public class FireLaserDisc : BaseState
    {
        public void Fire()
        {
        }
    }
}

namespace EntityStates.Drone.Command
{
    public class CommandBombardment : BaseState
    {
        public class BombardmentOrb : RoR2.Orbs.Orb
        {
        }

        public void Fire()
        {
        }
    }

    public class CommandHealNovaPulse : BaseState
    {
        public override void FixedUpdate()
        {
        }
    }

    public class CommandHealShot : BaseState
    {
        public class HealShotOrb : RoR2.Orbs.Orb
        {
        }
    }
}

namespace EntityStates.Toolbot
{
    public interface IToolbotPrimarySkillState
    {
        int currentHand { get; set; }
    }

    public class BaseNailgunState : BaseState, IToolbotPrimarySkillState
    {
        public int currentHand { get; set; }

        public void FireBullet()
        {
        }
    }

    public class FireBuzzsaw : BaseState, IToolbotPrimarySkillState
    {
        public OverlapAttack attack;

        public int currentHand { get; set; }

        public override void OnEnter() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<FireBuzzsaw>(self => { }), this);
    }

    public class FireGrenadeLauncher : BaseState, IToolbotPrimarySkillState
    {
        public int currentHand { get; set; }

        public void ModifyProjectileInfo()
        {
        }
    }

    public class FireSpear : BaseState, IToolbotPrimarySkillState
    {
        public int currentHand { get; set; }

        public void ModifyBullet(BulletAttack bulletAttack) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<FireSpear, BulletAttack>((self, b) => { }), this, bulletAttack);
    }

    public class ToolbotStanceBase : BaseState
    {
        public Type swapStateType;
    }

    public class ToolbotStanceA : ToolbotStanceBase
    {
    }

    public class ToolbotStanceB : ToolbotStanceBase
    {
    }

    public class ToolbotStanceSwap : BaseState
    {
        public Type previousStanceState;
    }
}

namespace EntityStates.Treebot.Weapon
{
    public class FirePlantSonicBoom : BaseState
    {
        public void AddDebuff(CharacterBody body)
        {
        }
    }
}

namespace EntityStates.Treebot.TreebotFlower
{
    public class TreebotFlower2Projectile : BaseState
    {
        public void HealPulse()
        {
        }
    }
}

namespace EntityStates.VoidSurvivor.Weapon
{
    public class FireCorruptHandBeam : BaseState
    {
        public void FireBullet()
        {
        }
    }
}

namespace EntityStates.Chef
{
    public class OilSpillBase : BaseState
    {
        public void DetonateAuthority()
        {
        }
    }

    public class Sear : BaseState
    {
        public void AddIceDebuffs()
        {
        }
    }
}

namespace EntityStates.Enforcer
{
    public class ProtectAndServeDeactivate : BaseState
    {
        public void FireDamageOrbServer()
        {
        }

        public void TryFireProjectileServer()
        {
        }
    }

    public class ShieldSlamImpact : BaseState
    {
        public override void OnEnter()
        {
        }
    }
}

namespace EntityStates.LilReaper
{
    public class SoulStormDashArrival : BaseState
    {
        public void Fire()
        {
        }
    }
}

namespace EntityStates.LilReaper.Weapon
{
    public class SoulStorm : BaseState
    {
        public void Fire()
        {
        }
    }

    public class ReactivateSoulStorm : BaseState
    {
        public void Fire()
        {
        }
    }
}

namespace EntityStates.Acolyte.BackpackWeapon
{
    public class BaseBackBladeCombo : BaseState
    {
        public override void OnEnter()
        {
        }
    }
}

namespace EntityStates.GummyClone
{
    public class GummyCloneSpawnState : BaseState
    {
        public override void OnEnter() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<GummyCloneSpawnState>(self => { }), this);
    }
}

namespace EntityStates.SprintDamage
{
    public class Active : BaseState
    {
        public void InitOverlapAttack()
        {
        }
    }
}

namespace EntityStates.DroneWeaponsChainGun
{
    public class FireChainGun : BaseState
    {
        public override void OnEnter()
        {
        }
    }
}

namespace EntityStates.CaptainDefenseMatrixItem
{
    public class DefenseMatrixOn : BaseState
    {
        public CharacterBody attachedBody;

        public void DeleteNearbyProjectile()
        {
        }
    }
}

namespace EntityStates.FriendUnit
{
    public class FriendUnitLovesYou : BaseState
    {
        public override void OnEnter() => Hook.Run(MethodBase.GetCurrentMethod(), new Action<FriendUnitLovesYou>(self => { }), this);
    }
}

namespace EntityStates.Headstompers
{
    public class HeadstompersFall : BaseState
    {
        public void DoStompExplosionAuthority()
        {
        }
    }
}

namespace EntityStates.TeleporterHealNovaController
{
    public class TeleporterHealNovaPulse : BaseState
    {
        public class HealPulse
        {
            public void HealTarget(HealthComponent target)
            {
            }
        }
    }
}
