using ItemStatistics.Components;
using RoR2;
using System;
using UnityEngine;

namespace ItemStatistics;
public class SourceInflictor {
  public readonly ProcChain source_chain;
  private bool hasHit;
  public SourceInflictor(Index index) => source_chain = new ProcChain(index);
  public SourceInflictor(Index index, ProcChain parent_chain) => source_chain = new ProcChain(index, parent_chain);
  internal void OnDamageInflictedServer(DamageReport damageReport) {
    if (!hasHit) {
      hasHit = true;
      if (source_chain.isNotEmpty) {
        if (damageReport.attackerMaster.TryGetTrackedInventory(true, out TrackedInventory trackedInv)) {
          trackedInv.TryAddSuccess(source_chain.source_index);
        }
      }
    }
  }

  public override string ToString() => source_chain.ToString();
}
