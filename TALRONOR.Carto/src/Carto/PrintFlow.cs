/*
 * Prints a map scroll from a canvas in two steps. Begin rejects a blank canvas, a missing cost or
 * an oversized encoding, then opens the game's text prompt with a new PrintFlow as receiver. The
 * prompt later calls SetText with the chosen title, which checks the cost again, adds the map
 * item, writes image, title and author into its custom data and then takes the cost. Requirements
 * parses the cost from config on every call, so a change to the config applies to the next check.
 */
using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Carto.Canvas;

namespace TALRONOR.Carto
{
    /// <summary>
    /// Turns the bench's page into a map scroll: asks the player for a name in
    /// Vanilla's own text input, checks and charges the configured cost, and
    /// stores the picture, title and author in the item's custom data.
    /// </summary>
    internal sealed class PrintFlow : TextReceiver
    {
        /// <summary>
        /// Holds the pending receiver between Begin and SetText; SetText clears it.
        /// </summary>
        private static PrintFlow s_active;

        public static bool PendingFromTable;

        /// <summary>
        /// The image is encoded in Begin, so strokes made while the prompt is open do not reach the
        /// printed map.
        /// </summary>
        private readonly string _image;

        private PrintFlow(string image)
        {
            _image = image;
        }

        public static void Begin(CanvasModel model)
        {
            Player player = Player.m_localPlayer;
            if (player == null || model == null) return;

            if (model.IsBlank())
            {
                CartoWindow.Toast(L("talronor_carto_print_blank"));
                return;
            }
            if (!HasCost(player, out string missing))
            {
                CartoWindow.Toast(L("talronor_carto_print_cost", missing));
                return;
            }
            string data = MapData.Encode(model);
            // The string length is compared with the limit in KB times 1024. For example, 200
            // allows up to 204800 characters.
            if (data.Length > CartoPlugin.MaxPrintKB.Value * 1024)
            {
                CartoWindow.Toast(L("talronor_carto_print_toobig"));
                return;
            }

            s_active = new PrintFlow(data);
            TextInput.instance.RequestText(s_active, "$talronor_carto_print_title", 40);
        }

        // ---- TextReceiver ------------------------------------------------

        public string GetText() => string.Empty;

        public void SetText(string text)
        {
            s_active = null;
            Player player = Player.m_localPlayer;
            if (player == null) return;   // logging out meanwhile is normal; there is no work to lose

            string title = (text ?? string.Empty).Trim();
            if (title.Length == 0) title = L("talronor_carto_map");

            // Ingredients may have left the inventory while the prompt was open.
            if (!HasCost(player, out string missing))
            {
                CartoWindow.Toast(L("talronor_carto_print_cost", missing));
                return;
            }

            Inventory inv = player.GetInventory();
            // The code treats a null return as a full inventory. Because the cost is taken only
            // after the item exists, a failed add costs nothing.
            ItemDrop.ItemData item = inv.AddItem(
                CartoPrefabs.MapItemName, 1, 1, 0,
                player.GetPlayerID(), player.GetPlayerName());
            if (item == null)
            {
                CartoWindow.Toast(L("talronor_carto_inventory_full"));
                return;
            }

            item.m_customData[MapData.KeyImage] = _image;
            item.m_customData[MapData.KeyTitle] = title;
            item.m_customData[MapData.KeyAuthor] = player.GetPlayerName();

            PayCost(player);
            // Marks the inventory changed after its custom data was edited.
            inv.Changed(false, false);
            CartoWindow.Toast(L("talronor_carto_printed", title));
            player.Message(MessageHud.MessageType.TopLeft, L("talronor_carto_printed", title));
        }

        // ---- the cost, read from config ----------------------------------
        //    "Item:amount,Item:amount" — one config value, no hardcoded items.

        private static bool HasCost(Player player, out string missing)
        {
            missing = string.Empty;
            foreach (System.Tuple<ItemDrop, int> req in Requirements())
            {
                string name = req.Item1.m_itemData.m_shared.m_name;
                if (player.GetInventory().CountItems(name) < req.Item2)
                {
                    // Only the first unmet requirement is reported.
                    missing = req.Item2 + " " + Localization.instance.Localize(name);
                    return false;
                }
            }
            return true;
        }

        private static void PayCost(Player player)
        {
            foreach (System.Tuple<ItemDrop, int> req in Requirements())
            {
                player.GetInventory().RemoveItem(req.Item1.m_itemData.m_shared.m_name, req.Item2);
            }
        }

        private static IEnumerable<System.Tuple<ItemDrop, int>> Requirements()
        {
            string spec = CartoPlugin.PrintCost.Value ?? string.Empty;
            // Entries may be separated by ',' or ';'. For example, "Wood:5;Resin:2" yields two
            // requirements, and an empty spec means printing is free.
            foreach (string raw in spec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = raw.Split(':');
                // Malformed entries such as "Wood" or "Wood:0", and names without an item prefab,
                // are skipped silently.
                if (p.Length != 2 || !int.TryParse(p[1].Trim(), out int amount) || amount <= 0) continue;
                GameObject go = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(p[0].Trim());
                ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
                if (drop != null) yield return System.Tuple.Create(drop, amount);
            }
        }

        private static string L(string token, params object[] args) => TALRONOR.Core.Localization.TalronorLocalization.Localize(token, args);
    }
}
