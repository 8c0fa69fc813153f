/*
 * Wraps a blast attack's damage info with the index of its source so a client can forward it to
 * the host. Reading takes the index first, then the damage info, matching Serialize, and rebuilds
 * source_inflictor from that index.
 */
using HG;
using HGCSharpUtils;
using RoR2;
using System;
using UnityEngine.Networking;

namespace ItemStatistics.Networking;

public class BlastMessage
{
  private readonly Index source_index;
  internal BlastAttack.BlastAttackDamageInfo blastAttack;
  internal BlastMessage(in BlastAttack.BlastAttackDamageInfo blastAttack)
  {
    source_index = blastAttack.source_inflictor.source_chain.source_index;
    this.blastAttack = blastAttack;
  }
  internal BlastMessage(NetworkReader reader)
  {
    this.source_index = Index.Deserialize(reader);
    blastAttack.Read(reader);
    blastAttack.source_inflictor = new SourceInflictor(source_index);
  }
  internal static void Serialize(NetworkWriter writer, BlastMessage value)
  {
    Index.Serialize(writer, value.source_index);
    value.blastAttack.Write(writer);
  }
  internal static BlastMessage Deserialize(NetworkReader reader) => new(reader);
}
