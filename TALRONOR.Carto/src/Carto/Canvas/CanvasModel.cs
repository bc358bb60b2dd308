using System;
using System.Collections.Generic;

namespace TALRONOR.Carto.Canvas
{
    /// <summary>Paleta de 16 colores del lienzo.</summary>
    public static class Palette
    {
        public const int Count = 16;
        public const byte Background = 0;   // el pergamino

        /// <summary>RGB por índice (0 = Pergamino · 1 = Carbón · 2 = Ceniza · 3 = Tierra · 4 = Ocre · 5 = Sangre · 6 = Óxido · 7 = Ámbar · 8 = Bosque · 9 = Pradera · 10 = Mar · 11 = Río · 12 = Niebla · 13 = Nieve · 14 = Pantano · 15 = Rosa).</summary>
        public static readonly byte[][] Rgb = {
            new byte[]{ 232, 217, 181 },   // 0 Pergamino  #e8d9b5
            new byte[]{  43,  38,  34 },   // 1 Carbón     #2b2622
            new byte[]{ 110, 103,  95 },   // 2 Ceniza     #6e675f
            new byte[]{ 122,  82,  48 },   // 3 Tierra     #7a5230
            new byte[]{ 184, 134,  59 },   // 4 Ocre       #b8863b
            new byte[]{ 142,  42,  32 },   // 5 Sangre     #8e2a20
            new byte[]{ 196, 101,  42 },   // 6 Óxido      #c4652a
            new byte[]{ 216, 181,  69 },   // 7 Ámbar      #d8b545
            new byte[]{  63,  94,  46 },   // 8 Bosque     #3f5e2e
            new byte[]{ 124, 154,  72 },   // 9 Pradera    #7c9a48
            new byte[]{  62, 106, 138 },   // 10 Mar        #3e6a8a
            new byte[]{ 127, 167, 194 },   // 11 Río        #7fa7c2
            new byte[]{  94,  59, 107 },   // 12 Niebla     #5e3b6b
            new byte[]{ 242, 240, 234 },   // 13 Nieve      #f2f0ea
            new byte[]{  60, 122, 110 },   // 14 Pantano    #3c7a6e
            new byte[]{ 201, 138, 138 },   // 15 Rosa       #c98a8a
        };

        public static readonly string[] Names = {
            "Pergamino", "Carbón", "Ceniza", "Tierra", "Ocre", "Sangre", "Óxido", "Ámbar",
            "Bosque", "Pradera", "Mar", "Río", "Niebla", "Nieve", "Pantano", "Rosa",
        };
    }

    /// <summary>Lo que cambió en una operación, para construir la inversa al deshacer sin guardar el lienzo entero.</summary>
    public sealed class Changes
    {
        public readonly List<int> Index = new List<int>();
        public readonly List<byte> Old = new List<byte>();

        public int Count => Index.Count;
        public void Add(int index, byte old) { Index.Add(index); Old.Add(old); }
    }

    /// <summary>
    /// Lienzo raster sin Unity.
    ///
    /// Orden de los bytes: Width*Height, fila 0 = NORTE (la inversión vertical a Tex2D la hace el render).
    /// </summary>
    public sealed class CanvasModel
    {
        public const int MaxSize = 1024;
        public const int MaxRadius = 32;

        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Pixels;

        /// <summary>"VSMC" en little-endian.</summary>
        private const uint Magic = 0x434D5356;

        public int DirtyMinX = int.MaxValue;
        public int DirtyMinY = int.MaxValue;
        public int DirtyMaxX = -1;
        public int DirtyMaxY = -1;

        public CanvasModel(int width, int height)
        {
            // Each side must be 1..1024, so the largest canvas holds 1024 × 1024 = 1,048,576
            // pixels, the same figure as Op.MaxPatch.
            if (width <= 0 || height <= 0 || width > MaxSize || height > MaxSize)
            {
                throw new ArgumentOutOfRangeException(nameof(width), "tamaño de lienzo inválido");
            }
            Width = width;
            Height = height;
            Pixels = new byte[width * height];
            // A new canvas starts fully dirty so its first upload covers every pixel.
            MarkAllDirty();
        }

        /// <summary>
        /// No bounds check: x must be in [0, Width) and y in [0, Height), or the index lands on
        /// another row or throws.
        /// </summary>
        public byte Get(int x, int y) { return Pixels[y * Width + x]; }

        /// <summary>¿Está todo el lienzo en el color de fondo?</summary>
        public bool IsBlank()
        {
            for (int i = 0; i < Pixels.Length; i++)
            {
                if (Pixels[i] != Palette.Background) { return false; }
            }
            return true;
        }

        public void MarkAllDirty() { DirtyMinX = 0; DirtyMinY = 0; DirtyMaxX = Width - 1; DirtyMaxY = Height - 1; }

        /// <summary>Caja de las escrituras desde la última llamada; la vacía al devolverla.</summary>
        public bool TakeDirty(out int minX, out int minY, out int maxX, out int maxY)
        {
            minX = DirtyMinX; minY = DirtyMinY; maxX = DirtyMaxX; maxY = DirtyMaxY;
            // Resets to an empty box (min above max) so the next Set starts the box from its own
            // pixel.
            DirtyMinX = DirtyMinY = int.MaxValue;
            DirtyMaxX = DirtyMaxY = -1;
            // False when nothing was written since the last call, because the empty box fails max
            // >= min.
            return maxX >= minX && maxY >= minY;
        }

        private void Set(int x, int y, byte color, Changes changes)
        {
            int i = y * Width + x;
            byte old = Pixels[i];
            // Pixels already in the colour are neither recorded nor marked dirty, so undo data and
            // uploads only carry real changes.
            if (old == color) { return; }
            Pixels[i] = color;
            changes?.Add(i, old);
            if (x < DirtyMinX) DirtyMinX = x;
            if (y < DirtyMinY) DirtyMinY = y;
            if (x > DirtyMaxX) DirtyMaxX = x;
            if (y > DirtyMaxY) DirtyMaxY = y;
        }

        /// <summary>Disco de pixeles con radio acotado a [0, 32].</summary>
        public void Stamp(int cx, int cy, int radius, byte color, Changes changes)
        {
            radius = Math.Max(0, Math.Min(MaxRadius, radius));
            // Integer form of (r + 0.5)². For radius 2 the limit is 6: offset (2,1) gives 5 and is
            // painted, (2,2) gives 8 and is not. Radius 0 paints one pixel.
            int r2 = radius * radius + radius; // radio + 0.5: el trazo se ve redondo
            // The box is clipped to the canvas, so a centre off the edge paints only the
            // overlapping part, or nothing.
            int x0 = Math.Max(0, cx - radius);
            int x1 = Math.Min(Width - 1, cx + radius);
            int y0 = Math.Max(0, cy - radius);
            int y1 = Math.Min(Height - 1, cy + radius);
            for (int y = y0; y <= y1; y++)
            {
                int dy = y - cy;
                for (int x = x0; x <= x1; x++)
                {
                    int dx = x - cx;
                    if (dx * dx + dy * dy > r2) { continue; }
                    Set(x, y, color, changes);
                }
            }
        }

        /// <summary>Tramo entero (Bresenham) por paso de stamps: sin huecos al subir la velocidad de arrastre.</summary>
        public void Line(int ax, int ay, int bx, int by, int radius, byte color, Changes changes)
        {
            int dx = Math.Abs(bx - ax), sx = ax < bx ? 1 : -1;
            int dy = -Math.Abs(by - ay), sy = ay < by ? 1 : -1;
            int err = dx + dy;
            int steps = 0;
            for (;;)
            {
                Stamp(ax, ay, radius, color, changes);
                // Coordinates read off the wire reach 65535, so the cap bounds one segment to 4097
                // stamps; a longer segment stops short of its end.
                if ((ax == bx && ay == by) || ++steps > 4096) { break; }
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; ax += sx; }
                if (e2 <= dx) { err += dx; ay += sy; }
            }
        }

        public void Polyline(IList<int> xs, IList<int> ys, int radius, byte color, Changes changes)
        {
            // Lists of different lengths use the shorter one; a single point still leaves a dot.
            int n = Math.Min(xs.Count, ys.Count);
            if (n == 0) { return; }
            if (n == 1) { Stamp(xs[0], ys[0], radius, color, changes); return; }
            for (int i = 1; i < n; i++)
            {
                // Shared endpoints are stamped twice, but the second stamp changes nothing because
                // Set skips equal colours.
                Line(xs[i - 1], ys[i - 1], xs[i], ys[i], radius, color, changes);
            }
        }

        /// <summary>Flood fill por pila.</summary>
        public void Fill(int x, int y, byte color, Changes changes)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) { return; }
            byte target = Get(x, y);
            // Required: with the target equal to the colour, painted pixels would still match the
            // target and the loop would never end.
            if (target == color) { return; }
            var stack = new Stack<int>();
            stack.Push(y * Width + x);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                // A pixel can be pushed several times from different neighbours; once painted it
                // no longer matches the target, so repeats are skipped.
                if (Pixels[i] != target) { continue; }
                int px = i % Width, py = i / Width;
                Set(px, py, color, changes);
                if (px > 0) stack.Push(i - 1);
                if (px < Width - 1) stack.Push(i + 1);
                if (py > 0) stack.Push(i - Width);
                if (py < Height - 1) stack.Push(i + Width);
            }
        }

        public void Clear(byte color, Changes changes)
        {
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Records every pixel not already in the colour, up to 1,048,576 entries on
                    // the largest canvas.
                    Set(x, y, color, changes);
                }
            }
        }

        /// <summary>Parche por índices lineales: cada índice fuera de rango se ignora y cada color se acota a la paleta.</summary>
        public void Patch(IList<int> index, IList<byte> colors, Changes changes)
        {
            int n = Math.Min(index.Count, colors.Count);
            for (int i = 0; i < n; i++)
            {
                int idx = index[i];
                if (idx < 0 || idx >= Pixels.Length) { continue; }
                // The mask keeps colours inside the 16-entry palette. The row and column come back
                // from the linear index.
                Set(idx % Width, idx / Width, (byte)(colors[i] & 15), changes);
            }
        }

        /// <summary>Cabecera de 12 bytes (magic, versión, ancho, alto) y dos píxeles por byte.</summary>
        public byte[] Pack()
        {
            // Two pixels per byte, rounded up. A 3 × 3 canvas gives 9 pixels → 5 bytes, 17 bytes
            // with the header.
            int packed = (Pixels.Length + 1) / 2;
            var data = new byte[12 + packed];
            BitConverter.GetBytes(Magic).CopyTo(data, 0);
            // Header layout: magic at 0, version at 4, width at 6, height at 8. BitConverter uses
            // host byte order, so Pack and Unpack must run on the same endianness.
            BitConverter.GetBytes((ushort)1).CopyTo(data, 4);
            BitConverter.GetBytes((ushort)Width).CopyTo(data, 6);
            BitConverter.GetBytes((ushort)Height).CopyTo(data, 8);
            for (int i = 0; i < Pixels.Length; i += 2)
            {
                byte lo = (byte)(Pixels[i] & 15);
                // With an odd pixel count the last byte's high nibble is 0.
                byte hi = i + 1 < Pixels.Length ? (byte)(Pixels[i + 1] & 15) : (byte)0;
                data[12 + i / 2] = (byte)(lo | hi << 4);
            }
            return data;
        }

        public static CanvasModel Unpack(byte[] data)
        {
            if (data == null || data.Length < 12 || BitConverter.ToUInt32(data, 0) != Magic)
            {
                throw new FormatException("no es un lienzo TALRONOR");
            }
            int width = BitConverter.ToUInt16(data, 6);
            int height = BitConverter.ToUInt16(data, 8);
            // Size errors surface as ArgumentOutOfRangeException, not FormatException.
            var canvas = new CanvasModel(width, height); // valida tamaño
            int packed = (width * height + 1) / 2;
            // Bytes past the packed pixels are ignored.
            if (data.Length < 12 + packed) { throw new FormatException("lienzo truncado"); }
            for (int i = 0; i < canvas.Pixels.Length; i += 2)
            {
                byte b = data[12 + i / 2];
                canvas.Pixels[i] = (byte)(b & 15);
                if (i + 1 < canvas.Pixels.Length) { canvas.Pixels[i + 1] = (byte)(b >> 4); }
            }
            canvas.MarkAllDirty();
            return canvas;
        }
    }
}
