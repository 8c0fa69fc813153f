using RoR2;
using UnityEngine;

namespace ItemStatistics.Components
{
    [DisallowMultipleComponent]
    public class ProcComponent : MonoBehaviour, IOnDamageInflictedServerReceiver
    {
        public Index index;
        bool hasHit;
        ProcChain _procChain;

        public ProcChain procChain
        {
            get
            {
                // assign chain on first access by default
                if (_procChain.isEmpty)
                    _procChain = new(index);
                return _procChain;
            }
            set
            {
                if (_procChain.isNotEmpty)
                    Lanrania.log.warning("Overwriting proc chain of ProcComponent " + index);
                _procChain = value;
            }
        }

        public static GameObject CreateInflictor(Index index, ProcChain parentChain = default)
        {
            // procced damage statistics require the damage source (inflictor here) is owned by a player master
            var inflictor = new GameObject("ProcInflictor", typeof(ProcComponent));
            var proc = inflictor.GetComponent<ProcComponent>();
            proc.index = index;
            proc._procChain = new(index, parentChain);
            // arbitrary deletion to prevent memory leaks
            Destroy(inflictor, 10f);
            return inflictor;
        }

        void IOnDamageInflictedServerReceiver.OnDamageInflictedServer(DamageReport damageReport)
        {
            if (!hasHit)
            {
                hasHit = true;
                if (damageReport.attackerMaster.TryGetTrackedInventory(index.type != IndexType.SkillSlot, out var trackedInventory))
                {
                    // success stat may not be tracked to minions for some reason on vanilla
                    trackedInventory.TryAddSuccess(index);
                }
            }
        }
    }
}
