using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemStatistics.Components
{
    // required minion ownership of projectiles (not modded for most)
    public class ProjectileBehaviour : MonoBehaviour
    {
        public CharacterMaster minionOwner;
        public Projectile projectile;
        
        void Start()
        {
            if (NetworkServer.active)
            {
                var ownerObject = GetComponent<ProjectileController>().owner;
                if (ownerObject)
                {
                    switch(projectile)
                    {
                        case Projectile.ZoeaDeath:
                        case Projectile.ZoeaDeathChilder:
                            var ownerCharacterBody = ownerObject.GetComponent<CharacterBody>();
                            if (ownerCharacterBody && ownerCharacterBody.master && ownerCharacterBody.master.minionOwnership && ownerCharacterBody.master.minionOwnership.ownerMaster)
                                minionOwner = ownerCharacterBody.master.minionOwnership.ownerMaster;
                            return;
                        default:
                            Lanrania.log.warning("Unknown projectile behaviour " + projectile);
                            return;
                    }
                }
            }
        }

        void OnDestroy()
        {
            switch(projectile)
            {
                case Projectile.ZoeaDeathChilder:
                    if (NetworkServer.active)
                    {
                        var hitCount = HGPhysics.OverlapSphere(out var nearby, transform.position, 1f, LayerIndex.projectile.mask, QueryTriggerInteraction.Ignore);
                        for (int i = 0; i < hitCount; i++)
                        {
                            var hitCollider = nearby[i];
                            if (hitCollider.TryGetComponent(out ProjectileBehaviour projectileBehaviour)
                                && projectileBehaviour.projectile == Projectile.ZoeaDeath 
                                && !projectileBehaviour.minionOwner)
                                projectileBehaviour.minionOwner = minionOwner;
                        }
                    }
                    return;
            }
        }
        
        public enum Projectile
        {
            ZoeaDeath = 1,
            ZoeaDeathChilder = 2
        }
    }
}
