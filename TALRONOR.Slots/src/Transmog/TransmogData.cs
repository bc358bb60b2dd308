/*
 * Holds a player's appearance overrides for each slot and converts them to and from text made of
 * semicolon-separated slot=value pairs. Slot ids match ignoring case. A value is a prefab name
 * with an optional :variant suffix, or - for a hidden slot. Parse sends every pair through Set, so
 * stored text and code calls are validated the same way.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TALRONOR.Slots.Transmog
{
    /// <summary>
    /// One slot override: either hidden, or a prefab name with a variant. The default value counts
    /// as unset.
    /// </summary>
    public struct Appearance
    {
        public string Prefab;
        public int Variant;
        public bool Hidden;

        public static Appearance HiddenLook { get => new Appearance { Hidden = true }; }
        public bool IsSet { get => Hidden || !string.IsNullOrEmpty(Prefab); }
    }

    public sealed class TransmogData
    {
        public const string Key = "talronor.slots.transmog";
        private const int MaxNameLength = 80;

        private readonly Dictionary<string, Appearance> _slots =
            new Dictionary<string, Appearance>(StringComparer.OrdinalIgnoreCase);

        public int Count { get => _slots.Count; }

        public bool TryGet(string slotId, out Appearance look)
        {
            return _slots.TryGetValue(slotId ?? string.Empty, out look);
        }

        /// <summary>
        /// An unset look removes the slot. A visible look whose name fails IsSafeName is ignored,
        /// which keeps any earlier entry. Variants are clamped to 0..31, so -2 becomes 0 and 40
        /// becomes 31.
        /// </summary>
        public void Set(string slotId, Appearance look)
        {
            if (string.IsNullOrEmpty(slotId))
            {
                return;
            }
            if (!look.IsSet)
            {
                _slots.Remove(slotId);
                return;
            }
            if (!look.Hidden && !IsSafeName(look.Prefab))
            {
                return;
            }
            look.Variant = Math.Max(0, Math.Min(31, look.Variant));
            _slots[slotId] = look;
        }

        public void Clear(string slotId)
        {
            _slots.Remove(slotId ?? string.Empty);
        }

        public void ClearAll()
        {
            _slots.Clear();
        }

        /// <summary>
        /// Allows 1 to 80 letters, digits and the characters _ - ( ) and dot, so ; = and : can
        /// never break the format. The name - alone is refused because it is the hidden marker.
        /// </summary>
        public static bool IsSafeName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength)
            {
                return false;
            }
            foreach (var c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '(' && c != ')' && c != '.')
                {
                    return false;
                }
            }
            return name != "-";
        }

        /// <summary>
        /// Keys are sorted and lower-cased, so equal data always gives equal text. Variant 0 is
        /// left out; for example a cape at variant 2 and a hidden helmet serialize as
        /// cape=CapeA:2;helmet=-.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            var keys = new List<string>(_slots.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys)
            {
                var look = _slots[key];
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(key.ToLowerInvariant()).Append('=');
                if (look.Hidden)
                {
                    sb.Append('-');
                }
                else
                {
                    sb.Append(look.Prefab);
                    if (look.Variant > 0)
                    {
                        sb.Append(':').Append(look.Variant);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Skips pairs with no = or nothing before it, and skips slots missing from knownSlots when
        /// a list is given. The variant is read after the last colon, and a number that fails to
        /// parse leaves 0: CapeA:x gives CapeA at variant 0. A value like :3 keeps its colon and
        /// then fails IsSafeName.
        /// </summary>
        public static TransmogData Parse(string text, ICollection<string> knownSlots)
        {
            var data = new TransmogData();
            if (string.IsNullOrEmpty(text))
            {
                return data;
            }
            foreach (var pair in text.Split(';'))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var slotId = pair.Substring(0, eq).Trim();
                var value = pair.Substring(eq + 1).Trim();
                if (knownSlots != null && !Contains(knownSlots, slotId))
                {
                    continue;
                }
                if (value == "-")
                {
                    data.Set(slotId, Appearance.HiddenLook);
                    continue;
                }
                var variant = 0;
                var colon = value.LastIndexOf(':');
                if (colon > 0)
                {
                    int.TryParse(value.Substring(colon + 1), out variant);
                    value = value.Substring(0, colon);
                }
                data.Set(slotId, new Appearance { Prefab = value, Variant = variant });
            }
            return data;
        }

        private static bool Contains(ICollection<string> set, string key)
        {
            foreach (var s in set)
            {
                if (string.Equals(s, key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
