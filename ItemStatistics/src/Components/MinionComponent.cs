/*
 * Credits damage dealt by the body it sits on to its index in the attacker master's tracked
 * inventory, with overkill removed.
 */
using RoR2;
using UnityEngine;

namespace ItemStatistics.Components
{
	public class MinionComponent : MonoBehaviour, IOnDamageDealtServerReceiver
	{
		public Index index;
		public void OnDamageDealtServer(DamageReport damageReport)
		{
			var amount = Utils.GetDamageNoOverkill(damageReport);
			if (Utils.TryGetTrackedInventory(damageReport.attackerMaster, true, out var tracked_inventory))
			{
				tracked_inventory.AddDamage(index, amount);
				return;
			}
			// If the attacker is a current gold titan, every member of its team with a tracked
			// inventory gets the damage under this index, and also as minion damage for the
			// titan's body.
			// if double mini mushroom or titan in e.g. mithrix fight
			if (GoldTitanManager.currentTitans.Count > 0 && GoldTitanManager.currentTitans.Contains(damageReport.attackerMaster))
			{
				foreach (var teamComponent in TeamComponent.GetTeamMembers(damageReport.attackerTeamIndex))
				{
					if (teamComponent.body && Utils.TryGetTrackedInventory(teamComponent.body.master, false, out tracked_inventory))
					{
						tracked_inventory.ForceGetTracker(index).AddDamage(amount);
						tracked_inventory.AddMinionDamage(amount, damageReport.attackerBodyIndex);
					}
				}
			}
		}
	}
}
