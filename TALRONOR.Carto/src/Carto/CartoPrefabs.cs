/*
 * Builds two runtime prefabs from vanilla objects and registers them: a map scroll item cloned
 * from the hide item and a map frame piece cloned from a sign. EnsureClones builds both clones
 * under a hidden, persistent container. Register adds them to ZNetScene. RegisterItems adds the
 * item to ObjectDB, takes the frame out of the hammer's piece table and calls ApplyFrameCost,
 * which rebuilds the frame's resources from the configured cost string. ReplaceModel stores the
 * hide's material in s_baseMaterial, and NewMaterial forks it, so until the item has been built
 * NewMaterial falls back to the Standard shader.
 */
using BepInEx.Logging;
using UnityEngine;
using TALRONOR.Carto.Canvas;
using TALRONOR.Core;
using TALRONOR.Core.Runtime;

namespace TALRONOR.Carto
{
    /// <summary>
    /// Prefabs propios in-code, clonados de piezas vanilla (regla: clonar, no fabricar).
    /// El item se basa en DeerHide y el marco en Sign; el coste del marco se sobreescribe
    /// vía Piece.m_resources cuando ObjectDB está listo.
    /// </summary>
    internal static class CartoPrefabs
    {
        /// <summary>
        /// Also used as the clone's GameObject name, so its stable hash is the key in ZNetScene, in
        /// ObjectDB and in MapItemHash.
        /// </summary>
        public const string MapItemName = "talronor_MapScroll";
        public const string FrameName = "talronor_MapFrame";

        /// <summary>
        /// Parent of every clone; being inactive, it keeps the clones inactive in the hierarchy, so
        /// their components do not wake up as live scene objects.
        /// </summary>
        private static GameObject s_container;
        private static GameObject s_item;
        private static GameObject s_frame;
        /// <summary>
        /// Lazily built 2x2 texture shared by every frame quad material.
        /// </summary>
        private static Texture2D s_parchment;
        /// <summary>
        /// Material taken from the scroll's kept renderer in ReplaceModel; it stays null on
        /// headless servers, where ReplaceModel is skipped.
        /// </summary>
        private static Material s_baseMaterial;

        /// <summary>
        /// Only says that both clones exist, not that Register or RegisterItems have run.
        /// </summary>
        public static bool Ready => s_item != null && s_frame != null;

        private static GameObject Container
        {
            get
            {
                // Built on first use; it is deactivated before any clone is parented to it, and
                // DontDestroyOnLoad keeps it and its clones alive across scene loads.
                if (s_container == null)
                {
                    s_container = new GameObject("talronor_carto_prefabs");
                    s_container.SetActive(false);
                    Object.DontDestroyOnLoad(s_container);
                }

                return s_container;
            }
        }

        /// <summary>Idempotente.</summary>
        public static void EnsureClones()
        {
            // Each clone is tried on its own; a missing source leaves that field null, so a later
            // call retries it. An exception is logged and swallowed, keeping whatever was already
            // built.
            try
            {
                if (s_item == null)
                {
                    GameObject hide = FindSource("DeerHide");
                    if (hide != null)
                    {
                        s_item = MakeItem(hide);
                    }
                }

                if (s_frame == null)
                {
                    GameObject sign = FindSignSource();
                    if (sign != null)
                    {
                        s_frame = MakeFrame(sign);
                    }
                }
            }
            catch (System.Exception e)
            {
                CartoPlugin.Log.LogError("talronor.carto: error creando prefabs: " + e);
            }
        }

        private static GameObject FindSource(string name)
        {
            // ZNetScene is looked up first, then the ObjectDB item prefabs; the result is null
            // when neither instance exists or neither knows the name.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null && ObjectDB.instance != null)
            {
                go = ObjectDB.instance.GetItemPrefab(name); // item de jugador existente
            }

            return go;
        }

        /// <summary>Prefab "sign"; si falta, la primera pieza con Sign de la mesa del martillo.</summary>
        private static GameObject FindSignSource()
        {
            GameObject go = FindSource("sign");
            // The "sign" prefab is accepted only if it carries a Sign component; otherwise the
            // hammer table is scanned in order and its first Sign piece wins.
            if (go != null && go.GetComponent<Sign>() != null)
            {
                return go;
            }

            PieceTable table = HammerTable(ObjectDB.instance);
            if (table != null)
            {
                foreach (GameObject piece in table.m_pieces)
                {
                    if (piece != null && piece.GetComponent<Sign>() != null)
                    {
                        return piece;
                    }
                }
            }

            return null;
        }

        private static PieceTable HammerTable(ObjectDB db)
        {
            if (db == null)
            {
                return null;
            }

            GameObject hammerGo = db.GetItemPrefab("Hammer");
            ItemDrop hammer = hammerGo != null ? hammerGo.GetComponent<ItemDrop>() : null;
            // Null if the hammer prefab, its ItemDrop, item data or shared data is missing.
            return hammer != null && hammer.m_itemData != null && hammer.m_itemData.m_shared != null
                ? hammer.m_itemData.m_shared.m_buildPieces
                : null;
        }

        private static GameObject Clone(GameObject source, string name)
        {
            // Instantiating under the inactive container means the clone is inactive from the
            // start.
            GameObject go = Object.Instantiate(source, Container.transform);
            go.name = name;
            return go;
        }

        private static GameObject MakeItem(GameObject hide)
        {
            GameObject go = Clone(hide, MapItemName);

            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$talronor_carto_mapitem";
            shared.m_description = "$talronor_carto_mapitem_desc";
            // Stack size and current stack are both forced to 1, so each scroll is a single
            // unstackable item.
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.2f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            drop.m_itemData.m_stack = 1;

            // Un offset por talla de MapStandVisual para el soporte de items.
            shared.m_itemStandOffsets = new System.Collections.Generic.List<ItemStand.OrientationSettings>();
            // One orientation entry for each MapStandVisual size, all facing down; with three
            // sizes the list has three entries.
            for (int i = 0; i < MapStandVisual.Sizes.Length; i++)
            {
                shared.m_itemStandOffsets.Add(new ItemStand.OrientationSettings
                {
                    m_orientations = ItemStand.Orientation.Down,
                });
            }

            // Child object that carries the MapStandVisual component on the item.
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            attach.AddComponent<MapStandVisual>();

            // Icons and the scroll model are built only when the game is not headless.
            if (!Headless.IsHeadless)
            {
                shared.m_icons = new[] { MapArt.GenericIcon() };
                ReplaceModel(go);
            }

            return go;
        }

        /// <summary>Sustituye el modelo del clone por un rollo de pergamino; descarta LOD.</summary>
        private static void ReplaceModel(GameObject go)
        {
            LODGroup lod = go.GetComponent<LODGroup>();
            if (lod != null)
            {
                // DestroyImmediate removes the LOD group at once, so it no longer drives the
                // renderers that the loop below keeps or hides.
                Object.DestroyImmediate(lod);
            }

            MeshRenderer best = null;
            // The first MeshRenderer in hierarchy order, inactive ones included, becomes the
            // scroll, and every later one is disabled.
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (best == null)
                {
                    best = r;
                }
                else
                {
                    r.enabled = false; // piel/clavos/LOD extra
                }
            }

            if (best == null)
            {
                // With no renderer, the original model is kept and s_baseMaterial is not set.
                return;
            }

            // Read before the material is replaced, so NewMaterial forks the hide's own material
            // rather than the scroll one.
            s_baseMaterial = best.sharedMaterial;

            MeshFilter mf = best.GetComponent<MeshFilter>();
            if (mf != null)
            {
                mf.sharedMesh = MapArt.ScrollMesh(0.035f, 0.34f);
            }

            // The transform is reset so the new mesh is not rotated or scaled by the old model's
            // pose.
            best.transform.localRotation = Quaternion.identity; // el rollo es prismático
            best.transform.localScale = Vector3.one;
            best.sharedMaterial = NewMaterial(MapArt.ScrollTexture());

            // The box collider, if present, is re-centred and resized to fit the scroll shape.
            BoxCollider bc = best.GetComponent<BoxCollider>();
            if (bc != null)
            {
                bc.center = Vector3.zero;
                bc.size = new Vector3(0.36f, 0.08f, 0.08f);
            }
        }

        /// <summary>Fork del sharedMaterial base con textura propia.</summary>
        public static Material NewMaterial(Texture texture)
        {
            // Each call returns a new Material, so callers can give it any texture without
            // touching the base.
            Material mat = s_baseMaterial != null
                ? new Material(s_baseMaterial)
                : new Material(Shader.Find("Standard"));
            mat.mainTexture = texture;

            // Sin relieve: la normal map del material original sombrearía un pergamino plano.
            if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", null);
            }

            // Gloss and emission maps are cleared too, so only the new texture sets the look.
            if (mat.HasProperty("_MetallicGlossMap"))
            {
                mat.SetTexture("_MetallicGlossMap", null);
            }

            if (mat.HasProperty("_EmissionMap"))
            {
                mat.SetTexture("_EmissionMap", null);
            }

            if (mat.HasProperty("_Color"))
            {
                // A white tint shows the texture's colours unchanged.
                mat.SetColor("_Color", Color.white);
            }

            return mat;
        }

        /// <summary>
        /// Computed on every access from the same name that Register and RegisterItems hash.
        /// </summary>
        public static int MapItemHash => StringExtensionMethods.GetStableHashCode(MapItemName);

        /// <summary>Datos del item del mapa (copia del prefab) para soltarlos al suelo.</summary>
        public static ItemDrop.ItemData NewItemData()
        {
            // Prefers the in-memory clone and falls back to looking the name up in ObjectDB;
            // returns null when neither yields an ItemDrop.
            GameObject go = s_item != null
                ? s_item
                : ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(MapItemName)
                    : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }

            // Works on a clone of the prefab's ItemData, and m_dropPrefab points at the map prefab
            // so a dropped item spawns it.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = go;
            return data;
        }

        private static Texture2D Parchment()
        {
            if (s_parchment == null)
            {
                // 2x2 RGBA32 texture without mipmaps, filled with the first map colour; Apply
                // uploads it, and the result is cached for later calls.
                s_parchment = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Color32 c = MapData.Colors[0];
                s_parchment.SetPixels32(new[] { c, c, c, c });
                s_parchment.Apply(false);
            }

            return s_parchment;
        }

        private static GameObject MakeFrame(GameObject sign)
        {
            GameObject go = Clone(sign, FrameName);

            // Asiento del pergamino = posición del texto del rótulo-base: es EL hueco embutido.
            Sign signComp = go.GetComponent<Sign>();
            // The seat is the transform of the sign's text widget; without one the quad sits at
            // the frame's origin with no rotation.
            Transform seat = signComp != null && signComp.m_textWidget != null
                ? signComp.m_textWidget.transform
                : null;

            Vector3 seatLocal = Vector3.zero;
            Quaternion seatRotLocal = Quaternion.identity;
            if (seat != null)
            {
                // Position and rotation are turned into the clone root's local space so that the
                // quad, parented to the root, lands in the same place.
                seatLocal = go.transform.InverseTransformPoint(seat.position);
                seatRotLocal = Quaternion.Inverse(go.transform.rotation) * seat.rotation;

                UnityEngine.Canvas seatCanvas = seat.GetComponentInParent<UnityEngine.Canvas>();
                // Removes the whole canvas holding the text, or just the widget if it has no
                // canvas parent; this runs after the seat pose has been read because the transform
                // is gone afterwards.
                Object.DestroyImmediate(seatCanvas != null ? seatCanvas.gameObject : seat.gameObject);
            }

            if (signComp != null)
            {
                Object.DestroyImmediate(signComp); // sin hover/panel de texto del rótulo
            }

            // Marco = el bastidor más grande del modelo clonado (largueros tallados).
            MeshRenderer best = null;
            float bestVol = 0f;
            // Picks the renderer with the largest sum of face areas of its scaled bounds (xy + yz
            // + xz); for example 1 x 1 x 0.1 scores 1.2. Renderers without a mesh are skipped, and
            // because the test is strict the first of equal scores wins.
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null)
                {
                    continue;
                }

                Vector3 size = Vector3.Scale(f.sharedMesh.bounds.size, r.transform.lossyScale);
                float vol = size.x * size.y + size.y * size.z + size.x * size.z;
                if (vol > bestVol)
                {
                    bestVol = vol;
                    best = r;
                }
            }

            // El mapa cabe holgado dentro del hueco (≈ 0,85 de la dimensión mediana del marco).
            float mapSize = 0.8f;
            if (best != null)
            {
                Vector3 size = Vector3.Scale(best.GetComponent<MeshFilter>().sharedMesh.bounds.size,
                    best.transform.lossyScale);
                float[] dims = { size.x, size.y, size.z };
                System.Array.Sort(dims);
                // Uses the middle dimension, clamped to 0.3..2; for sorted sizes 0.05, 1.0 and 1.2
                // the map is 0.85. Without a renderer it stays at 0.8.
                mapSize = Mathf.Clamp(dims[1] * 0.85f, 0.3f, 2f);
            }

            // Quad del mapa, encastrado 1 cm dentro de la madera en el centro del hueco.
            // Se orienta con la ROTACIÓN del asiento vanilla, no con el offset (que es plano en Z).
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "talronor_map";
            Collider quadCol = quad.GetComponent<Collider>();
            if (quadCol != null)
            {
                // The quad's collider is removed so the map adds no collision to the frame.
                Object.DestroyImmediate(quadCol);
            }

            quad.transform.SetParent(go.transform, false);
            quad.transform.localRotation = seatRotLocal;
            quad.transform.localPosition = seatLocal + seatRotLocal * new Vector3(0f, 0f, -0.01f);
            // Square scale on X and Y; Z stays at 1 because a quad is flat.
            quad.transform.localScale = new Vector3(mapSize, mapSize, 1f);

            MeshRenderer quadRenderer = quad.GetComponent<MeshRenderer>();
            // Forked from the frame wood's material, or from Standard when no renderer was found.
            Material mat = best != null
                ? new Material(best.sharedMaterial)
                : new Material(Shader.Find("Standard"));
            mat.mainTexture = Parchment();
            if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", null);
            }

            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }

            quadRenderer.sharedMaterial = mat;
            quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The quad starts hidden and without shadows; MapFrame gets it through m_quad.
            quadRenderer.enabled = false;

            MapFrame frame = go.AddComponent<MapFrame>();
            frame.m_quad = quadRenderer;

            // Without a Piece component the clone keeps no frame name, description or category.
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "$talronor_carto_frame";
                piece.m_description = "$talronor_carto_frame_desc";
                piece.m_category = Piece.PieceCategory.Furniture;
            }

            return go;
        }

        /// <summary>
        /// Idempotente: registra en ZNetScene los prefabs del mapa y del marco.
        /// </summary>
        public static void Register(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }

            foreach (GameObject go in new[] { s_item, s_frame })
            {
                if (go == null)
                {
                    continue;
                }

                int hash = StringExtensionMethods.GetStableHashCode(go.name);
                // Skips a hash that is already present, so repeat calls add nothing; the prefab
                // list and the name dictionary are filled together to stay in step.
                if (!scene.m_namedPrefabs.ContainsKey(hash))
                {
                    scene.m_prefabs.Add(go);
                    scene.m_namedPrefabs.Add(hash, go);
                }
            }
        }

        /// <summary>
        /// Item al ObjectDB (por hash), retira el marco de la mesa del martillo y aplica su coste.
        /// </summary>
        public static void RegisterItems(ObjectDB db)
        {
            if (db == null)
            {
                return;
            }

            // Checked by name hash so repeat calls do not add the item twice; UpdateRegisters is
            // called after adding so hash lookups can find it.
            if (s_item != null && db.GetItemPrefab(StringExtensionMethods.GetStableHashCode(s_item.name)) == null)
            {
                db.m_items.Add(s_item);
                db.UpdateRegisters();
            }

            PieceTable table = HammerTable(db);
            if (s_frame != null && table != null)
            {
                // The frame is taken out of the hammer table; Remove does nothing if the frame is
                // not there.
                table.m_pieces.Remove(s_frame);
            }

            ApplyFrameCost();
        }

        /// <summary>Recompone Piece.m_resources del marco desde CartoPlugin.FrameCost.</summary>
        public static void ApplyFrameCost()
        {
            Piece piece = s_frame != null ? s_frame.GetComponent<Piece>() : null;
            // An empty ObjectDB means item prefabs are not loaded yet, so resource names could not
            // be resolved; the call returns and leaves the old cost.
            if (piece == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                return;
            }

            var reqs = new System.Collections.Generic.List<Piece.Requirement>();
            // Expected form "Name:amount" joined by commas or semicolons; "Wood:4; Resin:2" gives
            // two requirements. Entries with a wrong colon count, a non-integer amount, an amount
            // of 0 or less, or an unknown item are skipped.
            string[] parts = (CartoPlugin.FrameCost.Value ?? string.Empty)
                .Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string[] kv = part.Split(new[] { ':' });
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out int amount) || amount <= 0)
                {
                    continue;
                }

                GameObject resPrefab = ObjectDB.instance.GetItemPrefab(kv[0].Trim());
                ItemDrop resDrop = resPrefab != null ? resPrefab.GetComponent<ItemDrop>() : null;
                if (resDrop != null)
                {
                    // m_recover is set, so deconstructing the frame gives its resources back.
                    reqs.Add(new Piece.Requirement { m_resItem = resDrop, m_amount = amount, m_recover = true });
                }
            }

            // If no entry is valid, the previous m_resources stays: either the sign's own cost or
            // one applied earlier.
            if (reqs.Count > 0)
            {
                piece.m_resources = reqs.ToArray();
            }
        }
    }
}
