/*
 * Holds the proc chain of one damage source. On the first damage it inflicts on the server, it
 * credits one success to the chain's newest index in the attacker's tracked inventory, or in the
 * owner's inventory when the attacker is a minion.
 */
using HG;
using RoR2;

namespace ItemStatistics
{
	// "SourceInflictor" entry point (so to speak)
	public class SourceInflictor
	{
		public readonly ProcChain source_chain;
		private bool hasHit;



		public SourceInflictor(Index index) {
			source_chain = new ProcChain(index);
		}

		public SourceInflictor(Index index, ProcChain parent_chain) {
			source_chain = new ProcChain(index, parent_chain);
		}



		// must have some argument to match Action<DamageReport>
		// (even if the functionality for that specific param is faster than a "ref DamageReport")
		internal void OnDamageInflictedServer(DamageReport damageReport) {
			// Later hits from the same instance do nothing.
			if (!hasHit) {
				hasHit = true;
				if (source_chain.isNotEmpty && damageReport.attackerMaster.TryGetTrackedInventory(true, out var trackedInventory)) {
					trackedInventory.TryAddSuccess(source_chain.source_index);
				}
			}
		}

		public override string ToString() {
			return source_chain.ToString();
		}
	}
}
