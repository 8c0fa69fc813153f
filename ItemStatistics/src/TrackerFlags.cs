/*
 * Six single-bit flags in one byte that can be combined; Undefined, zero, sets none.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using static ItemStatistics.TrackerFlags;

namespace ItemStatistics;

[Flags]
public enum TrackerFlags : byte {
  Undefined = 0x0,
  Block = 0x1,
  Attempt = 0x2,
  Damage = 0x4,
  Success = 0x8,
  Gold = 0x10,
  Heal = 0x20,
}
