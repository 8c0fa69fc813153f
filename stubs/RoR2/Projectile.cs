// Stand-in for the game's projectiles (RoR2.Projectile in RoR2.dll). ProjectileManager.FireProjectileServer
// runs through MonoMod's hook chain and spawns a copy of the projectile prefab; FireProjectileInfo is declared
// without the field the patcher adds.
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public GameObject owner;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileController : MonoBehaviour
    {
        public int catalogIndex = -1;
        public GameObject owner;
    }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager current;

        public static ProjectileManager instance => current ? current : current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();

        public void FireProjectile(FireProjectileInfo fireProjectileInfo) => FireProjectileServer(fireProjectileInfo);

        /// <summary>Spawns a copy of the projectile prefab and gives it its owner, as the game's server does.</summary>
        public void FireProjectileServer(FireProjectileInfo fireProjectileInfo) => Hook.Run(MethodBase.GetCurrentMethod(), new Action<ProjectileManager, FireProjectileInfo>((self, info) => self.FireProjectileServerBody(info)), this, fireProjectileInfo);

        private void FireProjectileServerBody(FireProjectileInfo fireProjectileInfo)
        {
            GameObject projectile = Instantiate(fireProjectileInfo.projectilePrefab);
            var controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = fireProjectileInfo.owner;
            }
        }
    }

    public class ProjectileProximityBeamController : MonoBehaviour
    {
        public ProjectileController projectileController;

        public void UpdateServer()
        {
        }
    }

    public class ProjectileHealOwnerOnDamageInflicted : MonoBehaviour
    {
        public void OnDamageInflictedServer(DamageReport damageReport)
        {
        }
    }

    public class UnseenHandHealingProjectile : MonoBehaviour
    {
        public void OnDamageInflictedServer(DamageReport damageReport)
        {
        }
    }
}
