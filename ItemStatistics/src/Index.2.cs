/*
 * Identifies one tracked source, which is an item, equipment, skill slot, misc entry or body, as a
 * type tag plus a 16-bit number, so different game enums can share one key type. Constructors and
 * implicit conversions build it from game values. Equality compares both fields, and ToString
 * names the value for display. Serialize and Deserialize send it over the network as two Int16
 * values in a fixed order.
 */
using RoR2;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace ItemStatistics
{
    [Serializable]
    public struct Index : IEquatable<Index>
    {
        /// <summary>
        /// Never assigned, so it holds the default value; conversions that find no match return
        /// default, which equals this.
        /// </summary>
        public static readonly Index none;

        [SerializeField]
        private IndexType _type;
        [SerializeField]
        private short _index;

        public readonly short index => _index;

        public readonly IndexType type => _type;

        public readonly bool isNone => _type == IndexType.None;

        public readonly bool isNotNone => _type != IndexType.None;

        public Index(ItemIndex x)
        {
            _type = IndexType.Item;
            _index = (short)x;
        }

        public Index(EquipmentIndex x)
        {
            _type = IndexType.Equip;
            _index = (short)x;
        }

        public Index(SkillSlot x)
        {
            _type = IndexType.SkillSlot;
            _index = (short)x;
        }

        public Index(MiscIndex x)
        {
            _type = IndexType.Misc;
            _index = (short)x;
        }

        public Index(BodyIndex x)
        {
            _type = IndexType.Body;
            _index = (short)x;
        }

        public Index(short index, IndexType type)
        {
            _type = type;
            _index = index;
        }

        public static implicit operator Index(ItemIndex index) => new Index(index);
        public static implicit operator Index(ItemDef itemDef) => new Index(itemDef._itemIndex);
        public static implicit operator Index(EquipmentIndex index) => new Index(index);
        public static implicit operator Index(EquipmentDef equipDef) => new Index(equipDef._equipmentIndex);
        public static implicit operator Index(SkillSlot index) => new Index(index);
        public static implicit operator Index(MiscIndex index) => new Index(index);
        public static implicit operator Index(BodyIndex index) => new Index(index);

        /// <summary>
        /// Combined flags resolve to the highest listed slot, with Special over Utility over
        /// Secondary over Primary; for example, Primary|Utility gives Utility. Any other value,
        /// including three or more flags together, returns default.
        /// </summary>
        public static implicit operator Index(DamageSource damageSource)
        {
            switch (damageSource)
            {
                case DamageSource.Primary: return new Index(SkillSlot.Primary);
                case DamageSource.Secondary:
                case DamageSource.Primary | DamageSource.Secondary: return new Index(SkillSlot.Secondary);
                case DamageSource.Utility:
                case DamageSource.Primary | DamageSource.Utility: return new Index(SkillSlot.Utility);
                case DamageSource.Special:
                case DamageSource.Primary | DamageSource.Special:
                case DamageSource.Secondary | DamageSource.Special:
                case DamageSource.Utility | DamageSource.Special: return new Index(SkillSlot.Special);
                default: return default;
            }
        }

        public static bool operator ==(Index a, Index b) => a._index == b._index && a._type == b._type;
        public static bool operator !=(Index a, Index b) => a._index != b._index || a._type != b._type;

        public readonly bool Equals(Index index) => _index == index._index && _type == index._type;

        public override readonly bool Equals(object obj) => obj is Index && Equals((Index)obj);

        /// <summary>
        /// Reinterprets the struct's storage as a single int instead of mixing the two fields.
        /// </summary>
        public override int GetHashCode() => UnsafeUtils.As<Index, int>(ref this);

        public override readonly string ToString()
        {
            // A None with a nonzero index prints as "None.n", and an unrecognized type falls back
            // to showing both raw fields.
            return _type switch
            {
                IndexType.None => _index == 0 ? "None" : "None." + _index,
                IndexType.Item => ((ItemIndex)_index).Name(),
                IndexType.Equip => ((EquipmentIndex)_index).Name(),
                IndexType.SkillSlot => "Skill." + (SkillSlot)_index,
                IndexType.Misc => "Misc." + (MiscIndex)_index,
                IndexType.Body => ((BodyIndex)_index).Name(),
                _ => $"{{t:{_type}, i:{_index}}}",
            };
        }

        internal static void Serialize(NetworkWriter writer, Index value)
        {
            // Deserialize reads the index first and then the type, so this write order must stay
            // matched with it.
            writer.Write(value._index);
            writer.Write((short)value._type);
        }

        /// <summary>
        /// The type comes back through a plain cast, so any short value is accepted, including
        /// values that no IndexType member names.
        /// </summary>
        internal static Index Deserialize(NetworkReader reader) => new Index(reader.ReadInt16(), (IndexType)reader.ReadInt16());
    }
}
