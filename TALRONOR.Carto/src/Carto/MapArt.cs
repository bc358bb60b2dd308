using UnityEngine;
using TALRONOR.Carto.Canvas;

namespace TALRONOR.Carto
{
    /// <summary>
    /// Arte del mapa hecho en código: icono y textura de pergamino lisos (marcadores de sitio),
    /// el rollo como prisma y la hoja desplegada con el lienzo entero.
    /// </summary>
    internal static class MapArt
    {
        private const int Sides = 8;

        private static Texture2D s_scroll;
        private static Sprite s_icon;

        /// <summary>Textura lisa del color del pergamino (la tinta 0 de la paleta).</summary>
        public static Texture2D ScrollTexture()
        {
            if (s_scroll == null)
            {
                s_scroll = new Texture2D(8, 8, TextureFormat.RGBA32, false);
                var pixels = new Color32[64];
                for (int i = 0; i < pixels.Length; i++) pixels[i] = MapData.Colors[Palette.Background];
                s_scroll.SetPixels32(pixels);
                s_scroll.Apply(false);
            }
            return s_scroll;
        }

        /// <summary>Icono de inventario: el mismo pergamino liso.</summary>
        public static Sprite GenericIcon()
        {
            if (s_icon == null)
            {
                Texture2D tex = ScrollTexture();
                s_icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            return s_icon;
        }

        /// <summary>
        /// El rollo: un prisma de <see cref="Sides"/> caras a lo largo del eje X local, centrado en el
        /// origen, con tapas en los extremos.
        /// </summary>
        public static Mesh ScrollMesh(float radius, float length)
        {
            float half = length * 0.5f;
            var vertices = new Vector3[Sides * 2 + 2];
            var uv = new Vector2[vertices.Length];
            for (int i = 0; i < Sides; i++)
            {
                float a = i * Mathf.PI * 2f / Sides;
                float y = Mathf.Cos(a) * radius, z = Mathf.Sin(a) * radius;
                vertices[i] = new Vector3(-half, y, z);
                vertices[Sides + i] = new Vector3(half, y, z);
                uv[i] = new Vector2(0f, (float)i / Sides);
                uv[Sides + i] = new Vector2(1f, (float)i / Sides);
            }
            int capL = Sides * 2, capR = Sides * 2 + 1;
            vertices[capL] = new Vector3(-half, 0f, 0f);
            vertices[capR] = new Vector3(half, 0f, 0f);
            uv[capL] = uv[capR] = new Vector2(0.5f, 0.5f);

            var triangles = new int[Sides * 12];
            int t = 0;
            for (int i = 0; i < Sides; i++)
            {
                int n = (i + 1) % Sides;
                // Cara lateral (dos triángulos) y un triángulo de cada tapa.
                triangles[t++] = i; triangles[t++] = Sides + i; triangles[t++] = Sides + n;
                triangles[t++] = i; triangles[t++] = Sides + n; triangles[t++] = n;
                triangles[t++] = capL; triangles[t++] = i; triangles[t++] = n;
                triangles[t++] = capR; triangles[t++] = Sides + n; triangles[t++] = Sides + i;
            }

            var mesh = new Mesh { name = "talronor_carto_scroll", vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Textura nueva del lienzo entero, norte arriba, suavizada para verla en el mundo.</summary>
        public static Texture2D SheetTexture(CanvasModel model)
        {
            return MapData.NewTexture(model, FilterMode.Bilinear);
        }
    }
}
