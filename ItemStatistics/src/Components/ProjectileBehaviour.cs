/*
 * On the server, records for Zoea projectiles the master that owns the minion which fired them.
 * When a ZoeaDeathChilder projectile is destroyed, it passes that master to nearby ZoeaDeath
 * projectiles that lack one.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemStatistics.Components
{
	// required minion ownership of projectiles (not modded for most)
	public class ProjectileBehaviour : MonoBehaviour
	{
		public Projectile projectile;
		public CharacterMaster minionOwner;

		public enum Projectile
		{
			ZoeaDeath = 1,
			ZoeaDeathChilder,
		}

		private void Start()
		{
			if (NetworkServer.active)
			{
				// The owner is followed from the projectile's owner body to its master, that
				// master's minion ownership, then the owning master; any missing link leaves
				// minionOwner unset.
				var ownerObject = GetComponent<ProjectileController>().owner;
				if (ownerObject)
				{
					CharacterBody owner;
					switch (projectile)
					{
						case Projectile.ZoeaDeathChilder:
						case Projectile.ZoeaDeath:
							owner = ownerObject.GetComponent<CharacterBody>();
							if (owner && owner.master && owner.master.minionOwnership && owner.master.minionOwnership.ownerMaster)
							{
								minionOwner = owner.master.minionOwnership.ownerMaster;
							}
							break;
						default:
							Lanrania.log.warning("Unknown projectile behaviour " + projectile.ToString());
							break;
					}
				}
			}
		}

		private void OnDestroy()
		{
			if (projectile == Projectile.ZoeaDeathChilder && NetworkServer.active)
			{
				var position = transform.position;
				// Searches a sphere of radius 1 on the projectile layer, triggers included, and
				// fills in only projectiles that have no owner yet.
				var hitCount = HGPhysics.OverlapSphere(out var colliderBuffer, position, 1f, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
				for (int i = 0; i < hitCount; i++)
				{
					if (colliderBuffer[i].TryGetComponent(out ProjectileBehaviour pb) && pb.projectile == Projectile.ZoeaDeath && !pb.minionOwner)
					{
						pb.minionOwner = minionOwner;
					}
				}
			}
		}
	}
}
