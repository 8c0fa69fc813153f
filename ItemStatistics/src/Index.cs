/*
 * Packs a tracked contribution source into one small value: a kind (item, equipment, skill slot,
 * misc, body, player or none) plus a 16-bit number. Implicit conversions let game indices, item
 * and equipment defs and damage sources be passed wherever an Index is expected. Equality and
 * hashing use both fields, so an Index works as a dictionary key. ToString resolves the number to
 * a readable name based on its kind. Serialize and Deserialize carry the value across the network
 * as two shorts.
 */
using RoR2;
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;
using ItemStatistics.Components;

namespace ItemStatistics
{
    [Serializable]
    public struct Index : IEquatable<Index>
    {
        /// <summary>
        /// The shared "no source" value. isNone checks only the type, so an Index of type None with
        /// a nonzero number is also none, yet it does not compare equal to this field.
        /// </summary>
        public static readonly Index none = new Index(IndexType.None, 0);

        /// <summary>
        /// These two fields are the whole identity of the value, and Unity serializes them.
        /// </summary>
        [SerializeField] IndexType _type;
        [SerializeField] short _index;

        public readonly short index { get => _index; }
        public readonly IndexType type { get => _type; }

        public readonly bool isNone => _type == IndexType.None;
        public readonly bool isNotNone => _type != IndexType.None;

        /// <summary>
        /// The cast to short keeps only the low 16 bits, so a game index must fit in a short to
        /// survive the round trip.
        /// </summary>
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

        public Index(IndexType type, short index)
        {
            _type = type;
            _index = index;
        }

        public static implicit operator Index(ItemIndex index) => new Index(index);
        /// <summary>
        /// Reads the def's stored index field directly.
        /// </summary>
        public static implicit operator Index(ItemDef itemDef) => new Index(itemDef._itemIndex);
        public static implicit operator Index(EquipmentIndex index) => new Index(index);
        public static implicit operator Index(EquipmentDef equipDef) => new Index(equipDef._equipmentIndex);
        public static implicit operator Index(SkillSlot index) => new Index(index);
        public static implicit operator Index(MiscIndex index) => new Index(index);
        public static implicit operator Index(BodyIndex index) => new Index(index);
        /// <summary>
        /// Only the exact flag combinations listed are mapped, each to the highest of the slots it
        /// contains. For example, Primary | Utility becomes the Utility slot. NoneSpecified and
        /// every other value, including unlisted combinations, become none.
        /// </summary>
        public static implicit operator Index(DamageSource damageSource)
        {
            switch (damageSource)
            {
                case DamageSource.Primary:
                    return new Index(SkillSlot.Primary);
                case DamageSource.Secondary:
                case DamageSource.Primary | DamageSource.Secondary:
                    return new Index(SkillSlot.Secondary);
                case DamageSource.Utility:
                case DamageSource.Primary | DamageSource.Utility:
                    return new Index(SkillSlot.Utility);
                case DamageSource.Special:
                case DamageSource.Primary | DamageSource.Special:
                case DamageSource.Secondary | DamageSource.Special:
                case DamageSource.Utility | DamageSource.Special:
                    return new Index(SkillSlot.Special);
                case DamageSource.NoneSpecified:
                default:
                    return new Index(IndexType.None, 0);
            }
        }

        /// <summary>
        /// Yields the same reinterpreted bits as GetHashCode, not the index number on its own.
        /// </summary>
        public static explicit operator int(Index index) => index.GetHashCode();

        /// <summary>
        /// Both kind and number must match, so item 3 and equipment 3 are different values.
        /// </summary>
        public static bool operator ==(Index a, Index b) => a._index == b._index && a._type == b._type;
        public static bool operator !=(Index a, Index b) => a._index != b._index || a._type != b._type;

        public readonly bool Equals(Index index) => _index == index._index && _type == index._type;
        public override readonly bool Equals(object obj) => obj is Index b && Equals(b);

        public override int GetHashCode()
        {
            // Reads the struct's storage directly as an int instead of combining the fields
            // arithmetically.
            return UnsafeUtils.As<Index, int>(ref this);
        }

        public override readonly string ToString()
        {
            switch (_type)
            {
                case IndexType.None:
                    // A none value with a nonzero number prints as, for example, "None.5", so
                    // stray numbers stay visible.
                    return _index == 0 ? "None" : "None." + _index;
                case IndexType.Item:
                    return Utils.Name((ItemIndex)_index);
                case IndexType.Equip:
                    return Utils.Name((EquipmentIndex)_index);
                case IndexType.SkillSlot:
                    return "Skill." + (SkillSlot)_index;
                case IndexType.Misc:
                    return "Misc." + (MiscIndex)_index;
                case IndexType.Body:
                    return Utils.Name((BodyIndex)_index);
                case IndexType.Player:
                    // For player entries the number is passed to the player-name lookup rather
                    // than treated as a game index.
                    return TrackedInventory.FindPlayerName(_index);
                default:
                    return string.Format("{{t:{0}, i:{1}}}", _type, _index);
            }
        }

        /// <summary>
        /// Writes the kind first and then the number. Deserialize reads them back in the same
        /// order, so the two methods must change together.
        /// </summary>
        internal static void Serialize(NetworkWriter writer, Index value)
        {
            writer.Write((short)value._type);
            writer.Write(value._index);
        }

        internal static Index Deserialize(NetworkReader reader) => new Index((IndexType)reader.ReadInt16(), reader.ReadInt16());
    }
}
