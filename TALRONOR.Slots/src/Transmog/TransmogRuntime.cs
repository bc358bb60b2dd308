/*
 * Applies the local player's stored transmog looks to their visible equipment. Looks are kept as
 * text in the player's custom data. Get parses that text and caches the result for one player and
 * one raw string. Each change serializes the data, writes it back, drops the cache and runs
 * SetupVisEquipment again. The postfix on that method then calls Apply, which replaces each
 * resolving slot's visual after the game has set the real equipment.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Type = System.Type;

namespace TALRONOR.Slots.Transmog
{
    internal static class TransmogRuntime
    {
        private static readonly List<string> s_slotIds = new List<string>();
        private static Player s_cachedFor;
        private static string s_cachedRaw;
        private static TransmogData s_cached;

        public static bool Active
        {
            get => SlotsPlugin.TransmogEnabled != null && SlotsPlugin.TransmogEnabled.Value && SlotsPlugin.IsConfigReady;
        }

        /// <summary>
        /// Ids are collected on first use; if the layout is empty at that point, collection runs
        /// again on the next call.
        /// </summary>
        private static ICollection<string> SlotIds
        {
            get
            {
                if (s_slotIds.Count == 0)
                {
                    foreach (var slot in Core.SlotLayout.All)
                    {
                        s_slotIds.Add(slot.Id);
                    }
                }
                return s_slotIds;
            }
        }

        /// <summary>
        /// Comparing both the player and the raw text means edits made to the custom data elsewhere
        /// cause a reparse. The mutators change the returned cached object in place before storing
        /// it.
        /// </summary>
        public static TransmogData Get(Player p)
        {
            p.m_customData.TryGetValue(TransmogData.Key, out var raw);
            if (p != s_cachedFor || !string.Equals(raw, s_cachedRaw, StringComparison.Ordinal) || s_cached == null)
            {
                s_cached = TransmogData.Parse(raw, SlotIds);
                s_cachedRaw = raw;
                s_cachedFor = p;
            }
            return s_cached;
        }

        public static void Set(Player p, Core.SlotDefinition slot, Appearance look)
        {
            var data = Get(p);
            data.Set(slot.Id, look);
            Store(p, data);
        }

        public static void Clear(Player p, Core.SlotDefinition slot)
        {
            var data = Get(p);
            data.Clear(slot.Id);
            Store(p, data);
        }

        public static void ClearAll(Player p)
        {
            var data = Get(p);
            data.ClearAll();
            Store(p, data);
        }

        /// <summary>
        /// An empty serialization removes the key rather than storing an empty string. Clearing
        /// s_cachedFor forces the next Get to reparse.
        /// </summary>
        private static void Store(Player p, TransmogData data)
        {
            var raw = data.Serialize();
            if (raw.Length == 0)
            {
                p.m_customData.Remove(TransmogData.Key);
            }
            else
            {
                p.m_customData[TransmogData.Key] = raw;
            }
            s_cachedFor = null;
            Refresh(p);
        }

        public static void Refresh(Player p)
        {
            if (p != null && p.m_visEquipment != null && !p.m_isLoading)
            {
                p.SetupVisEquipment(p.m_visEquipment, false);
            }
        }

        /// <summary>
        /// Resolves only when transmog is active, the slot is enabled, an item is equipped in it
        /// and a look is stored. A hidden look follows the allow-hide setting and leaves drop null.
        /// A visible look needs a catalog drop of the slot's type and, if the setting requires it,
        /// a known material.
        /// </summary>
        public static bool TryResolve(Player p, Core.SlotDefinition slot, out Appearance look, out ItemDrop drop)
        {
            look = default;
            drop = null;
            if (!Active || !Core.SlotLayout.IsEnabled(slot) || slot.Equipped(p) == null || !Get(p).TryGet(slot.Id, out look))
            {
                return false;
            }
            if (look.Hidden)
            {
                return SlotsPlugin.TransmogAllowHide.Value;
            }
            drop = TransmogCatalog.Lookup(look.Prefab, slot.Type);
            if (drop == null)
            {
                return false;
            }
            if (SlotsPlugin.TransmogRequireKnown.Value && !p.IsMaterialKnown(drop.m_itemData.m_shared.m_name))
            {
                return false;
            }
            return true;
        }

        private static void Apply(Player p, VisEquipment visEq)
        {
            foreach (var slot in Core.SlotLayout.All)
            {
                if (!TryResolve(p, slot, out var look, out var drop))
                {
                    continue;
                }
                // Hidden looks pass hash 0, or an empty name for trinkets, instead of an item.
                var hash = look.Hidden ? 0 : drop.name.GetStableHashCode();
                switch (slot.Type)
                {
                    case ItemDrop.ItemData.ItemType.Helmet:
                        visEq.SetHelmetItem(hash);
                        break;
                    case ItemDrop.ItemData.ItemType.Chest:
                        visEq.SetChestItem(hash);
                        break;
                    case ItemDrop.ItemData.ItemType.Legs:
                        visEq.SetLegItem(hash);
                        break;
                    case ItemDrop.ItemData.ItemType.Shoulder:
                        // The stored variant is clamped to the drop's variant count, so 3 variants
                        // with a stored 5 gives index 2. Quality is taken from the real shoulder
                        // item.
                        var variant = look.Hidden
                            ? 1
                            : Math.Max(1, drop.m_itemData.m_shared.m_variants);
                        visEq.SetShoulderItem(
                            hash,
                            look.Hidden ? 0 : Math.Max(0, Math.Min(variant - 1, look.Variant)),
                            p.m_shoulderItem != null ? p.m_shoulderItem.m_quality : 0);
                        break;
                    case ItemDrop.ItemData.ItemType.Utility:
                        visEq.SetUtilityItem(hash);
                        break;
                    case ItemDrop.ItemData.ItemType.Trinket:
                        visEq.SetTrinketItem(look.Hidden ? string.Empty : drop.name);
                        break;
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment", new Type[] { typeof(VisEquipment), typeof(bool) })]
        internal static class ApplyPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
            {
                var p = __instance as Player;
                // Only the local player's live, non-ragdoll equipment is overridden. Errors are
                // logged and swallowed, so the setup the game already did stays in place.
                if (p == null || p != Player.m_localPlayer || isRagdoll || visEq == null || p.m_isLoading || !Active)
                {
                    return;
                }
                try
                {
                    Apply(p, visEq);
                }
                catch (Exception e)
                {
                    SlotsPlugin.Log.LogError("talronor.slots: transfiguración: " + e.Message);
                }
            }
        }
    }
}
