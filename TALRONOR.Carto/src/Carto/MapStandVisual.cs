using System;
using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Carto.Canvas;
using TALRONOR.Core.Runtime;

namespace TALRONOR.Carto
{
    /// <summary>
    /// Replaces the Vanilla visual of an ItemStand that exhibits a map scroll with a
    /// flat sheet showing the map, which unfolds from the stand when the map is put up.
    /// The stand's own renderers stay hidden while a sheet is shown on it.
    /// </summary>
    internal sealed class MapStandVisual : MonoBehaviour
    {
        /// <summary>Longest side of the map, meters.</summary>
        public static readonly float[] Sizes = { 1f, 1.5f, 2f, 3f, 4f, 0.5f, 0.75f };

        /// <summary>
        /// Stands whose renderers a sheet has hidden, with those renderers, shared by every sheet
        /// on the same stand. The last sheet to go turns them back on.
        /// </summary>
        private static readonly Dictionary<ItemStand, List<Renderer>> s_hiddenByStand =
            new Dictionary<ItemStand, List<Renderer>>();

        private ItemStand _stand;
        private ZNetView _nview;
        private GameObject _sheet;
        private Material _material;
        private Texture2D _texture;
        private float _aspect = 1f;
        private float _unfold = 1f;
        private int _size = -1;
        private float _nextCheck;
        /// <summary>
        /// Set in OnDestroy so that HasOtherVisual, called by a sheet going down at the same time,
        /// does not count this one as still present.
        /// </summary>
        private bool _dying;

        public string Title { get; private set; }
        public string Author { get; private set; }
        /// <summary>
        /// Clamped so an unset index (-1) or an out-of-range stored value still reads a valid size,
        /// e.g. -1 gives 1 m.
        /// </summary>
        public float SizeMeters => Sizes[Mathf.Clamp(_size, 0, Sizes.Length - 1)];

        private void Awake()
        {
            _stand = GetComponentInParent<ItemStand>();
            // What was already exhibited when the stand loaded appears at once;
            // whatever is put up afterwards unfolds.
            _unfold = _stand != null && _stand.m_updateCount > 0 && !HasOtherVisual(_stand) ? 0f : 1f;
        }

        /// <summary>
        /// True when another live sheet sits under the same stand. Both the instant-or-unfold
        /// choice and the renderer restore depend on it.
        /// </summary>
        private bool HasOtherVisual(ItemStand stand)
        {
            foreach (MapStandVisual other in stand.GetComponentsInChildren<MapStandVisual>(true))
            {
                if (other != this && !other._dying) return true;
            }
            return false;
        }

        private void Start()
        {
            // Headless servers and stands without a valid network view have nothing to show, so
            // the component turns itself off.
            if (_stand == null || Headless.IsHeadless || _stand.m_nview == null || !_stand.m_nview.IsValid())
            {
                enabled = false;
                return;
            }
            _nview = _stand.m_nview;

            // A fresh item is filled from the stand's ZDO to read the exhibited picture, title and
            // author. Without a decodable picture no sheet is built.
            ItemDrop.ItemData item = CartoPrefabs.NewItemData();
            CanvasModel model = null;
            if (item != null)
            {
                ItemDrop.LoadFromZDO(item, _nview.GetZDO(), -1);
                model = MapData.FromItem(item);
                Title = MapData.Title(item);
                item.m_customData.TryGetValue(MapData.KeyAuthor, out string author);
                Author = author ?? string.Empty;
            }
            if (model == null)
            {
                enabled = false;
                return;
            }

            _texture = MapArt.SheetTexture(model);
            // Width over height, e.g. 512x256 gives 2, which Place uses to fit the longer side to
            // the chosen size.
            _aspect = (float)model.Width / model.Height;

            BuildSheet();
            // Hide the stand before the first Place so the vanilla visual and the sheet are never
            // seen together.
            HideStand();
            _size = SizeIndex();
            Place();
        }

        private void LateUpdate()
        {
            if (_sheet == null) return;
            bool moved = false;

            // Checked four times a second rather than every frame. Another component may re-enable
            // the stand's renderers, and the size index can change on the ZDO.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.25f;
                KeepStandHidden();
                int nowSize = SizeIndex();
                if (nowSize != _size)
                {
                    _size = nowSize;
                    moved = true;
                }
            }

            if (_unfold < 1f)
            {
                // ~0.7 s, starting fast: it reads as an arm raising the map.
                _unfold = Mathf.MoveTowards(_unfold, 1f, Time.deltaTime / 0.7f);
                moved = true;
            }
            if (moved) Place();
        }

        private void OnDestroy()
        {
            _dying = true;
            // ReferenceEquals tests for a real reference, while == null also catches a Unity
            // object that is already destroyed. A destroyed stand still works as a dictionary key,
            // so its entry can be dropped.
            if (!ReferenceEquals(_stand, null) && s_hiddenByStand.TryGetValue(_stand, out List<Renderer> hidden))
            {
                if (_stand == null)
                {
                    // The base already went down with everything on it.
                    s_hiddenByStand.Remove(_stand);
                }
                else if (!HasOtherVisual(_stand))
                {
                    foreach (Renderer r in hidden)
                    {
                        if (r != null) r.enabled = true;
                    }
                    s_hiddenByStand.Remove(_stand);
                }
            }

            if (_sheet != null) UnityEngine.Object.Destroy(_sheet);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
        }

        private int SizeIndex()
        {
            // The size index is stored in the ZDO's s_type int and clamped to the table. It falls
            // back to 0 when the view is gone.
            return _nview != null && _nview.IsValid()
                ? Mathf.Clamp(_nview.GetZDO().GetInt(ZDOVars.s_type, 0), 0, Sizes.Length - 1)
                : 0;
        }

        private void BuildSheet()
        {
            _sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _sheet.name = "talronor_carto_sheet";
            var defaultCollider = _sheet.GetComponent<Collider>();
            // The quad's default collider is a flat MeshCollider, so it is replaced by a thin box.
            // DestroyImmediate keeps the two from coexisting this frame.
            if (defaultCollider != null) UnityEngine.Object.DestroyImmediate(defaultCollider);

            _sheet.transform.SetParent(_stand.transform, false);
            var col = _sheet.AddComponent<BoxCollider>();
            col.size = new Vector3(1f, 1f, 0.02f);      // a board you can hit with a click

            int lr = LayerMask.NameToLayer("piece_nonsolid");
            // Falls back to the stand's own layer when the game has no layer of that name.
            _sheet.layer = lr >= 0 ? lr : _stand.gameObject.layer;

            MeshRenderer mr = _sheet.GetComponent<MeshRenderer>();
            _material = CartoPrefabs.NewMaterial(_texture);
            mr.sharedMaterial = _material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        private void HideStand()
        {
            // Only the first sheet on a stand collects its renderers. Later sheets reuse the list,
            // so the sheet's own renderers, already hidden, are never captured as the stand's.
            if (!s_hiddenByStand.TryGetValue(_stand, out List<Renderer> mine))
            {
                mine = new List<Renderer>();
                foreach (Renderer r in _stand.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers that are already off are skipped, so restoring never turns on
                    // something the stand had hidden itself.
                    if (r == null || !r.enabled) continue;
                    if (r.GetComponentInParent<MapStandVisual>() != null) continue;  // our sheet, not a stand's visual
                    if (r.name == "talronor_carto_sheet") continue;
                    mine.Add(r);
                }
                s_hiddenByStand[_stand] = mine;
            }
            KeepStandHidden();
        }

        private void KeepStandHidden()
        {
            if (_stand == null || !s_hiddenByStand.TryGetValue(_stand, out List<Renderer> hidden)) return;
            foreach (Renderer r in hidden)
            {
                if (r != null && r.enabled) r.enabled = false;
            }
        }

        /// <summary>
        /// The side of the stand the map faces: the stand's local axis closest to the
        /// direction from the stand to its drop point (its forward when it has none).
        /// </summary>
        private Vector3 Outward(Transform st)
        {
            Transform d = _stand.m_dropSpawnPoint;
            Vector3 inward = d != null ? d.position - st.position : st.forward;
            Vector3 loc = st.InverseTransformDirection(inward);
            float ax = Mathf.Abs(loc.x), ay = Mathf.Abs(loc.y), az = Mathf.Abs(loc.z);

            // Ties favour forward, then right. A zero z still yields +forward rather than a zero
            // vector.
            if (ay > ax && ay > az) return st.up * Mathf.Sign(loc.y);
            return az >= ax ? st.forward * Mathf.Sign(loc.z == 0f ? 1f : loc.z)
                            : st.right * Mathf.Sign(loc.x);
        }

        private void Place()
        {
            Transform st = _stand.transform;
            Vector3 n = Outward(st);

            // The map's up: world up on the face, else the stand's own axes.
            Vector3 dir = Vector3.ProjectOnPlane(Vector3.up, n);
            // When the face is horizontal, world up projects to nearly zero, so the stand's
            // forward and then its right serve instead.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.ProjectOnPlane(st.forward, n);
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.ProjectOnPlane(st.right, n);
            dir.Normalize();

            float len = SizeMeters;
            // The longer side gets the full size. For example, aspect 2 at 2 m gives 2 x 1 m, and
            // aspect 0.5 gives 1 x 2 m.
            float x = _aspect >= 1f ? len : len * _aspect;
            float y = _aspect >= 1f ? len / _aspect : len;
            // Ease-out: 1-(1-t)^2, so at t=0.5 the sheet is already at 75 %.
            float lift = 1f - (1f - _unfold) * (1f - _unfold);

            // The bottom edge stays put; the sheet grows upwards from there.
            Vector3 centre = st.position + n * 0.02f + dir * (y * 0.5f * (lift - 1f));
            _sheet.transform.SetPositionAndRotation(centre, Quaternion.LookRotation(-n, dir));
            // Height is kept above zero so the scale never collapses to a degenerate transform.
            _sheet.transform.localScale = new Vector3(x, Mathf.Max(0.001f, y * lift), 1f);
        }
    }
}
