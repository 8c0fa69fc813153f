/*
 * Marks a short-lived inflictor object with the index that caused a hit and reports its first hit
 * to the attacker's tracked inventory. CreateInflictor builds such an object with a proc chain
 * linked to a parent chain and destroys it after 10 seconds.
 */
using BepInEx;
using Lanrania;
using RoR2;
using System;
using UnityEngine;

namespace ItemStatistics.Components
{
	[DisallowMultipleComponent]
	public class ProcComponent : MonoBehaviour, IOnDamageInflictedServerReceiver
	{
		public ProcChain procChain
		{
			get
			{
				// An empty chain is built lazily from the index, so reading this property never
				// returns an empty chain.
				// assign chain on first access by default
				if (_procChain.isEmpty)
				{
					_procChain = new ProcChain(index);
				}
				return _procChain;
			}
			set
			{
				if (_procChain.isNotEmpty)
				{
					log.warning("Overwriting proc chain of ProcComponent " + index.ToString());
				}
				_procChain = value;
			}
		}
		public Index index;

		private bool hasHit = false;
		private ProcChain _procChain;

		public static GameObject CreateInflictor(Index index, ProcChain parentChain = default(ProcChain))
		{
			// procced damage statistics require the damage source (inflictor here) is owned by a player master
			var procInflictor = new GameObject("ProcInflictor", new Type[]
			{
				typeof(ProcComponent)
			});
			var procComponent = procInflictor.GetComponent<ProcComponent>();
			procComponent.index = index;
			procComponent._procChain = new ProcChain(index, parentChain);

			// arbitrary deletion to prevent memory leaks
			UnityEngine.Object.Destroy(procInflictor, 10f);
			return procInflictor;
		}

		void IOnDamageInflictedServerReceiver.OnDamageInflictedServer(DamageReport damageReport)
		{
			// Only the first hit counts as a success; later hits are ignored.
			if (!hasHit)
			{
				hasHit = true;
				if (Utils.TryGetTrackedInventory(damageReport.attackerMaster, index.type != IndexType.SkillSlot, out TrackedInventory trackedInventory))
				{
					// success stat may not be tracked to minions for some reason on vanilla
					trackedInventory.TryAddSuccess(index);
				}
			}
		}
	}
}
