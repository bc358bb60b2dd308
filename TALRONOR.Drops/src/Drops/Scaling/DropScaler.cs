/*
 * Rescales what a drop event has just produced by the multiplier for each item's category. Each
 * public entry point adapts one game structure to the shared Scale: a list with one entry per
 * unit, the last stack a table added, character drop pairs, a pickable amount, or a producer
 * amount. Scale returns the final count, or -1 to leave the count alone. It reads
 * DropScope.Current to learn the source, so callers are expected to have entered a scope. With no
 * scope the source is None, and the MultiplyUnknownCallers switch applies.
 */
using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Drops.Categories;
using TALRONOR.Drops.Stats;

namespace TALRONOR.Drops.Scaling
{
    /// <summary>
    /// Aplica el multiplicador de la categoría de cada ítem a lo que el juego acaba de generar.
    /// </summary>
    public static class DropScaler
    {
        /// <summary>
        /// Nothing is scaled until the plugin is enabled and its configuration is ready.
        /// </summary>
        private static bool Active => DropsPlugin.Enabled.Value && DropsPlugin.IsConfigReady;

        /// <summary>Las fuentes opcionales solo escalan con su interruptor encendido.</summary>
        private static bool SourceAllowed()
        {
            // Sources without a case here, such as character drops, pickables, rocks, trees and
            // destroyed objects, always scale. Beehive and sap share one switch.
            switch (DropScope.Current)
            {
                case DropSource.Container: return DropsPlugin.MultiplyChestLoot.Value;
                case DropSource.LootSpawner: return DropsPlugin.MultiplyLootSpawners.Value;
                case DropSource.Fishing: return DropsPlugin.MultiplyFishing.Value;
                case DropSource.Beehive:
                case DropSource.Sap: return DropsPlugin.MultiplyBeehiveAndSap.Value;
                case DropSource.None: return DropsPlugin.MultiplyUnknownCallers.Value;
                default: return true;
            }
        }

        /// <summary>
        /// Unidades finales de un ítem, o -1 si se deja como está (excluido, no escalable o fuente apagada).
        /// </summary>
        private static int Scale(GameObject prefab, string prefabName, int n, bool dontScale)
        {
            // Zero and negative counts are left as they are.
            if (!Active || !SourceAllowed() || n <= 0) return -1;
            // A dontScale entry is respected unless IgnoreDontScale is on.
            if (dontScale && !DropsPlugin.IgnoreDontScale.Value) return -1;
            // With no prefab, the category comes from the name alone.
            DropCategory category = prefab != null ? ItemClassifier.Classify(prefab) : ItemClassifier.Classify(prefabName, null);
            if (category == DropCategory.Excluido) return -1;
            // The scaled count passes through DropMath.Cap, together with the original count and
            // MaxUnitsPerEvent, before it is recorded and returned. The result can be 0, which
            // callers treat as removing the item.
            int scaled = DropMath.Cap(DropMath.ScaleUnits(n, DropsPlugin.Multiplier(category)), n, DropsPlugin.MaxUnitsPerEvent.Value);
            // Each scaled event is counted in SessionStats by category, with its units before and
            // after.
            SessionStats.Record(category, n, scaled);
            if (DropsPlugin.DebugLogging.Value)
                DropsPlugin.Log.LogInfo("talronor.drops: " + DropScope.Current + " " + (prefab != null ? prefab.name : prefabName) + " [" +
                                        DropCategoryNames.Display(category) + "] " + n + " → " + scaled);
            return scaled;
        }

        private static bool DontScale(DropTable table, GameObject item)
        {
            // The first table entry with the same prefab decides. If none matches, the item is
            // scalable.
            if (table == null || table.m_drops == null) return false;
            foreach (DropTable.DropData d in table.m_drops)
                if (d.m_item == item) return d.m_dontScale;
            return false;
        }

        /// <summary>Lista de una tabla: una entrada por unidad; se añaden o quitan copias por ítem.</summary>
        public static void ScaleDropList(DropTable table, List<GameObject> drops)
        {
            if (drops == null || drops.Count == 0) return;
            // counts holds the units per prefab, and order keeps first-seen order so each prefab
            // is scaled once. Both are filled before the list changes.
            var counts = new Dictionary<GameObject, int>();
            var order = new List<GameObject>();
            foreach (GameObject go in drops)
            {
                if (go == null) continue;
                if (!counts.ContainsKey(go)) { counts[go] = 0; order.Add(go); }
                counts[go]++;
            }
            foreach (GameObject go in order)
            {
                int n = counts[go];
                int scaled = Scale(go, go.name, n, DontScale(table, go));
                // A result of -1, or an unchanged count, leaves the list as it is.
                if (scaled < 0 || scaled == n) continue;
                if (scaled > n)
                {
                    // Example: [A, B, A] with A scaled from 2 to 5 appends three more A at the
                    // end, giving [A, B, A, A, A, A].
                    for (int i = n; i < scaled; i++) drops.Add(go);
                }
                else
                {
                    // Shrinking removes the last copies first. A result of 0 removes every copy.
                    for (int i = n; i > scaled; i--) drops.RemoveAt(drops.LastIndexOf(go));
                }
            }
        }

        /// <summary>La pila que la tabla acaba de añadir (la última de la lista).</summary>
        public static void ScaleAddedStack(List<ItemDrop.ItemData> toDrop, DropTable.DropData data)
        {
            if (toDrop == null || toDrop.Count == 0 || data == null) return;
            // Only the last element is scaled, since it is the stack the table added for this
            // data.
            ItemDrop.ItemData item = toDrop[toDrop.Count - 1];
            // The table entry's prefab is preferred over the item's own drop prefab.
            GameObject prefab = data.m_item != null ? data.m_item : item.m_dropPrefab;
            int scaled = Scale(prefab, prefab != null ? prefab.name : null, item.m_stack, data.m_dontScale);
            if (scaled < 0) return;
            // A result of 0 removes the stack rather than leaving an empty one.
            if (scaled == 0) toDrop.RemoveAt(toDrop.Count - 1);
            else item.m_stack = scaled;
        }

        public static void ScaleCharacterDrops(CharacterDrop characterDrop, List<KeyValuePair<GameObject, int>> drops)
        {
            if (drops == null) return;
            // Walking backwards lets RemoveAt drop an entry without skipping the next one.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                GameObject prefab = drops[i].Key;
                if (prefab == null) continue;
                bool dontScale = false;
                // If several drops name the same prefab, the dontScale flag of the last one wins.
                if (characterDrop != null && characterDrop.m_drops != null)
                    foreach (CharacterDrop.Drop d in characterDrop.m_drops)
                        if (d.m_prefab == prefab) dontScale = d.m_dontScale;
                int scaled = Scale(prefab, prefab.name, drops[i].Value, dontScale);
                if (scaled < 0) continue;
                if (scaled == 0) drops.RemoveAt(i);
                else drops[i] = new KeyValuePair<GameObject, int>(prefab, scaled);
            }
        }

        /// <summary>Cantidad escalada de la recolección; &lt;0 = no tocar.</summary>
        public static int ScaledPickableAmount(Pickable pickable)
        {
            // Returning -1 tells the caller to keep the game's amount.
            if (pickable == null || pickable.m_itemPrefab == null) return -1;
            return Scale(pickable.m_itemPrefab, pickable.m_itemPrefab.name, pickable.m_amount, pickable.m_dontScale);
        }

        /// <summary>Producción (miel, savia...): la cantidad que el juego ya calculó.</summary>
        public static int ScaleProducer(ItemDrop.ItemData item, int amount)
        {
            if (item == null) return amount;
            GameObject prefab = item.m_dropPrefab;
            // Without a drop prefab, the name is derived from the item's shared name token.
            string name = prefab != null ? prefab.name : ItemClassifier.PrefabNameFromToken(item.m_shared != null ? item.m_shared.m_name : null);
            int scaled = Scale(prefab, name, amount, false);
            // Unlike the other entry points, this returns the original amount when scaling does
            // not apply.
            return scaled < 0 ? amount : scaled;
        }
    }
}
