/*
 * Accumulates damage, healing and gold per instance, plus one shared damage total that is zeroed
 * at each run start after the type's first use.
 */
using RoR2;
using System;

namespace ItemStatistics;
[Serializable]
public struct Totals {
  public static float allDamageDealt;
  static Totals() {
    Run.onRunStartGlobal += ResetGlobalDamage;
  }
  private static void ResetGlobalDamage(Run run) {
    allDamageDealt = 0;
  }

  public float damageDealt;
  public float damageTaken;
  public float healed;
  public uint goldEarned;
}
