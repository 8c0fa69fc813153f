using RoR2;
using UnityEngine;

namespace ItemStatistics.Components
{
    public class MinionComponent : MonoBehaviour, IOnDamageDealtServerReceiver
    {
        public Index index;
        
        public void OnDamageDealtServer(DamageReport damageReport)
        {
            var damage = damageReport.GetDamageNoOverkill();
            if (damageReport.attackerMaster.TryGetTrackedInventory(true, out var trackedInventory))
            {
                trackedInventory.AddDamage(index, damage);
            }
            // if double mini mushroom or titan in e.g. mithrix fight
            else if (GoldTitanManager.currentTitans.Count > 0 && GoldTitanManager.currentTitans.Contains(damageReport.attackerMaster))
            {
                foreach (var teamMember in TeamComponent.GetTeamMembers(damageReport.attackerTeamIndex))
                {
                    if (teamMember.body && teamMember.body.master.TryGetTrackedInventory(false, out trackedInventory))
                    {
                        trackedInventory.ForceGetTracker(index).AddDamage(damage);
                        trackedInventory.AddMinionDamage(damage, damageReport.attackerBodyIndex);
                    }
                }
            }
        }
    }
}
