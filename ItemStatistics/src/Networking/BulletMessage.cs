/*
 * Carries an already written bullet network message, together with its source index, to the host.
 */
using RoR2;
using System;
using UnityEngine.Networking;

namespace ItemStatistics.Networking;

public readonly struct BulletMessage
{
  internal readonly Index source_index;
  internal readonly byte[] buffer;
  private readonly uint buffer_length;
  internal BulletMessage(NetworkWriter bullet_writer, BulletAttack attack)
  {
    source_index = attack.source_inflictor.source_chain.source_index;
    // Keeps a reference to the writer's own byte array and its current position, so only the bytes
    // written so far are sent.
    buffer = bullet_writer.m_Buffer.m_Buffer;
    buffer_length = bullet_writer.m_Buffer.Position;
  }
  public BulletMessage(NetworkReader reader)
  {
    source_index = Index.Deserialize(reader);
    buffer = reader.ReadBytesAndSize();
    // On the receiving side the array holds exactly the sent bytes, so its length is the count.
    buffer_length = (uint)buffer.Length;
  }
  internal static void Serialize(NetworkWriter writer, BulletMessage value)
  {
    Index.Serialize(writer, value.source_index);
    writer.WriteBytesAndSize(value.buffer, (int)value.buffer_length);
  }
  internal static BulletMessage Deserialize(NetworkReader reader) => new BulletMessage(reader);
}
