using UnityEngine;

namespace TALRONOR.Carto.Canvas
{
    /// <summary>
    /// El mapa como dato: CanvasModel ⇄ texto base64 comprimido (en m_customData del ítem) ⇄ Texture2D (render).
    /// </summary>
    internal static class MapData
    {
        public const string KeyImage = "talronor_carto_img";
        public const string KeyTitle = "talronor_carto_title";
        public const string KeyAuthor = "talronor_carto_author";

        /// <summary>Índice → Color32, opaco.</summary>
        private static Color32[] s_palette;

        public static Color32[] Colors
        {
            get
            {
                if (s_palette == null)
                {
                    s_palette = new Color32[Palette.Count];
                    for (int i = 0; i < Palette.Count; i++)
                    {
                        // Alpha is always 255, so the map texture has no transparent pixels.
                        s_palette[i] = new Color32(Palette.Rgb[i][0], Palette.Rgb[i][1], Palette.Rgb[i][2], 255);
                    }
                }
                return s_palette;
            }
        }

        public static string Encode(CanvasModel model)
        {
            // Pack, then compress, then base64, so the canvas fits a string value in m_customData.
            return System.Convert.ToBase64String(Utils.Compress(model.Pack()));
        }

        /// <summary>Null ante cualquier dato dañado.</summary>
        public static CanvasModel Decode(string data)
        {
            if (string.IsNullOrEmpty(data)) { return null; }
            try
            {
                // Any failure in base64, decompression, magic, size or length lands in the catch
                // below.
                return CanvasModel.Unpack(Utils.Decompress(System.Convert.FromBase64String(data)));
            }
            catch (System.Exception e)
            {
                CartoPlugin.Log.LogWarning("talronor.carto: mapa dañado: " + e.Message);
                return null;
            }
        }

        /// <summary>El lienzo de un ítem, o null si no es un mapa.</summary>
        public static CanvasModel FromItem(ItemDrop.ItemData item)
        {
            string data;
            // A map whose data is damaged also returns null; use IsMap to tell it apart from a
            // non-map.
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(KeyImage, out data) ? Decode(data) : null;
        }

        /// <summary>¿Lleva el ítem un lienzo?</summary>
        public static bool IsMap(ItemDrop.ItemData item)
        {
            // Checks only that the key exists without decoding, so this can be true while FromItem
            // returns null.
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(KeyImage);
        }

        public static string Title(ItemDrop.ItemData item)
        {
            string t;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(KeyTitle, out t) ? t : string.Empty;
        }

        /// <summary>
        /// Textura nueva para el render. RGBA32, clamp, sin mipmaps.
        /// </summary>
        public static Texture2D NewTexture(CanvasModel model, FilterMode filter = FilterMode.Point)
        {
            var tex = new Texture2D(model.Width, model.Height, TextureFormat.RGBA32, false);
            tex.filterMode = filter;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Needed so TakeDirty inside Upload reports a change; without it, an already-uploaded
            // model would leave the new texture unpainted.
            model.MarkAllDirty();
            Upload(model, tex, null);
            return tex;
        }

        /// <summary>
        /// Pasa al buffer únicamente los píxeles que han cambiado desde la última subida.
        /// Si el buffer no tiene el tamaño del lienzo se crea de nuevo y se rellena entero. Devuelve el buffer a reutilizar.
        /// </summary>
        public static Color32[] Upload(CanvasModel model, Texture2D tex, Color32[] buffer)
        {
            if (tex == null || model == null) { return buffer; }
            int minX, minY, maxX, maxY;
            // No writes since the last upload: no SetPixels, and the buffer comes back unchanged.
            if (!model.TakeDirty(out minX, out minY, out maxX, out maxY)) { return buffer; }

            int w = model.Width, h = model.Height;
            // A fresh buffer holds no pixels yet, so the whole canvas is copied regardless of the
            // dirty box.
            if (buffer == null || buffer.Length != w * h)
            {
                buffer = new Color32[w * h];
                minX = 0; minY = 0; maxX = w - 1; maxY = h - 1;
            }
            Color32[] palette = Colors;
            for (int y = minY; y <= maxY; y++)
            {
                int row = y * w;                          // fila del modelo, norte = fila 0
                // Vertical flip. With h = 4, model row 0 (north) goes to texture row 3.
                int dst = (h - 1 - y) * w;                // Texture2D es sur = fila 0
                for (int x = minX; x <= maxX; x++)
                {
                    // The mask keeps a stray byte from indexing past the 16 palette entries.
                    buffer[dst + x] = palette[model.Pixels[row + x] & 15];
                }
            }
            // The whole buffer is sent each time; only the copy loop is limited to the dirty box.
            // That is why the same buffer must be passed back in on the next call.
            tex.SetPixels32(buffer);
            tex.Apply(false);
            return buffer;
        }
    }
}
