/*
 * Hangs a map item on a frame and shows it. The image, title and author are stored in the frame's
 * ZDO, so every client reads the same state, and the item leaves the inventory once it is hung.
 * UseItem writes those three keys, and Interact copies them back into a new item and then blanks
 * them. Refresh turns the image string into a texture for m_quad and runs at Start, after each
 * change made here, and every half second from LateUpdate, so changes made by other players also
 * appear. It only rebuilds the texture when the string differs from the last one shown.
 */
using UnityEngine;
using TALRONOR.Carto.Canvas;
using TALRONOR.Core.Localization;

namespace TALRONOR.Carto
{
    /// <summary>
    /// El marco de mapa: un mapa usado sobre él queda colgado (imagen, título y autor en el ZDO del
    /// marco, el objeto sale del inventario) y el cuadro <see cref="m_quad"/> lo muestra; al
    /// interactuar se descuelga y vuelve al inventario.
    /// </summary>
    internal sealed class MapFrame : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Quad that displays the sheet. While it is null, Refresh does nothing and nothing is
        /// shown.
        /// </summary>
        public MeshRenderer m_quad;

        private ZNetView _nview;
        /// <summary>
        /// Image string that was last turned into a texture. It starts null, so the first Refresh
        /// always runs, even when the image is empty.
        /// </summary>
        private string _shown;
        /// <summary>
        /// Texture owned by this component and created in Refresh. The previous one is destroyed on
        /// each change and again in OnDestroy.
        /// </summary>
        private Texture2D _texture;
        private float _nextCheck;

        private void Awake()
        {
            // The view is looked up on the parent, so the frame can be a child object of the
            // networked piece.
            _nview = GetComponentInParent<ZNetView>();
        }

        private void Start()
        {
            Refresh();
        }

        private void LateUpdate()
        {
            // Otro jugador puede colgar o descolgar: el ZDO manda.
            if (Time.time < _nextCheck) return;
            // Polls the ZDO at most once every 0.5 seconds. Refresh returns early when the image
            // has not changed.
            _nextCheck = Time.time + 0.5f;
            Refresh();
        }

        /// <summary>
        /// Null when there is no view or the view is not valid. Every ZDO read below goes through
        /// this.
        /// </summary>
        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        private string Image => Zdo != null ? Zdo.GetString(MapData.KeyImage) : string.Empty;

        public bool HasMap => !string.IsNullOrEmpty(Image);

        private void Refresh()
        {
            string image = Image;
            // An unchanged image skips the decode. A missing quad returns before _shown is
            // updated, so the image is still picked up once a quad is assigned.
            if (image == _shown || m_quad == null) return;
            _shown = image;
            if (_texture != null) Destroy(_texture);
            _texture = null;
            CanvasModel model = MapData.Decode(image);
            if (model != null)
            {
                _texture = MapArt.SheetTexture(model);
                if (m_quad.sharedMaterial != null) m_quad.sharedMaterial.mainTexture = _texture;
            }
            // If decoding gives no model, the quad is hidden rather than showing the old texture,
            // which has already been destroyed above.
            m_quad.enabled = model != null;
        }

        private static bool Allowed(Humanoid user, Vector3 at)
        {
            // With RespectWards off, access is always allowed. Otherwise the ward check at the
            // frame's position decides, and a refusal shows the no-access message to the user.
            if (!CartoPlugin.RespectWards.Value || PrivateArea.CheckAccess(at)) return true;
            user.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false for non-map items or when there is no ZDO, leaving the item to the
            // game. From here on, true means the use was handled, even when nothing was hung
            // because the frame already holds a map or access was denied.
            if (!MapData.IsMap(item) || Zdo == null) return false;
            if (HasMap || !Allowed(user, transform.position)) return true;
            ZDO zdo = Zdo;
            zdo.Set(MapData.KeyImage, item.m_customData[MapData.KeyImage]);
            zdo.Set(MapData.KeyTitle, MapData.Title(item));
            item.m_customData.TryGetValue(MapData.KeyAuthor, out string author);
            // A map without an author is stored with an empty string.
            zdo.Set(MapData.KeyAuthor, author ?? string.Empty);
            // The item is removed only after the ZDO holds all of its data.
            user.GetInventory().RemoveItem(item);
            Refresh();
            return true;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and an empty frame returns false so the interaction
            // falls through.
            if (hold || !HasMap) return false;
            if (!Allowed(user, transform.position)) return true;
            ItemDrop.ItemData item = CartoPrefabs.NewItemData();
            if (item == null) return false;
            ZDO zdo = Zdo;
            item.m_customData[MapData.KeyImage] = zdo.GetString(MapData.KeyImage);
            item.m_customData[MapData.KeyTitle] = zdo.GetString(MapData.KeyTitle);
            item.m_customData[MapData.KeyAuthor] = zdo.GetString(MapData.KeyAuthor);
            // With a full inventory the ZDO is left untouched, so the map stays on the frame
            // instead of being lost.
            if (!user.GetInventory().AddItem(item))
            {
                user.Message(MessageHud.MessageType.Center, "talronor_carto_inventory_full".Localize());
                return true;
            }
            // Blanking the image makes HasMap false and hides the quad on every client at its next
            // check.
            zdo.Set(MapData.KeyImage, string.Empty);
            zdo.Set(MapData.KeyTitle, string.Empty);
            zdo.Set(MapData.KeyAuthor, string.Empty);
            Refresh();
            return true;
        }

        public string GetHoverText()
        {
            // With a map hung, the text shows the title in orange, the author in parentheses only
            // if there is one, then the take prompt. Localize replaces the $ keys.
            if (!HasMap) return Localization.instance.Localize("$talronor_carto_frame");
            string author = Zdo.GetString(MapData.KeyAuthor);
            return Localization.instance.Localize("<color=orange>" + Zdo.GetString(MapData.KeyTitle) + "</color>"
                + (string.IsNullOrEmpty(author) ? string.Empty : " (" + author + ")")
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $talronor_carto_stand_take");
        }

        public string GetHoverName() => "$talronor_carto_frame";

        private void OnDestroy()
        {
            if (_texture != null) Destroy(_texture);
        }
    }
}
