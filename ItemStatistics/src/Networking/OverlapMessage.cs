/*
 * Pairs an overlap attack message with its source index for the command sent to the host; both are
 * written and read in the same order, index first.
 */
using HGCSharpUtils;
using RoR2;
using System;
using UnityEngine.Networking;

namespace ItemStatistics.Networking;

/// <summary>
/// Custom network encoding for OverlapAttack's arguments to pass the source index.
/// </summary>
public readonly struct OverlapMessage
{
  internal readonly Index source_index;
  internal readonly OverlapAttack.OverlapAttackMessage overlap_attack;
  public OverlapMessage(OverlapAttack.OverlapAttackMessage overlap_attack, OverlapAttack attack)
  {
    // Requires a non-null attack.source_inflictor, which the send path in the hooks checks before
    // building the message.
    source_index = attack.source_inflictor.source_chain.source_index;
    this.overlap_attack = overlap_attack;
  }
  public OverlapMessage(NetworkReader reader)
  {
    source_index = Index.Deserialize(reader);
    overlap_attack = new OverlapAttack.OverlapAttackMessage();
    overlap_attack.Deserialize(reader);
  }
  internal static void Serialize(NetworkWriter writer, OverlapMessage value)
  {
    Index.Serialize(writer, value.source_index);
    value.overlap_attack.Serialize(writer);
  }
  internal static OverlapMessage Deserialize(NetworkReader reader) => new OverlapMessage(reader);
}
