/*
 * Op is one canvas operation (stroke, fill, clear or patch) that Apply runs against a CanvasModel,
 * plus the binary format used to send batches of operations. Serialize writes a uint16 op count
 * followed by each op's Write output, then puts a format byte in front and deflates payloads of
 * CompressFrom bytes or more. Deserialize reverses this: it inflates with a size cap, checks the
 * op count against maxOps, and lets Read validate each op. With wantUndo, Apply returns the
 * Changes it made, and Inverse turns them into a Patch op that restores the old colors, so an undo
 * can be sent without the whole canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TALRONOR.Carto.Canvas
{
    /// <summary>Operación sobre el lienzo y su serialización binaria.</summary>
    public sealed class Op
    {
        /// <summary>
        /// Read rejects any stroke, fill or clear op that carries more than 512 points.
        /// </summary>
        public const int MaxPoints = 512;
        /// <summary>
        /// 1048576 is 1024 * 1024, so a single patch can cover every pixel of the largest canvas
        /// CanvasModel allows.
        /// </summary>
        public const int MaxPatch = 1048576;

        private const byte FormatRaw = 0;
        private const byte FormatDeflate = 1;
        /// <summary>
        /// Payloads shorter than 2048 bytes go out as FormatRaw, uncompressed.
        /// </summary>
        private const int CompressFrom = 2048;
        /// <summary>
        /// Inflate stops with InvalidDataException once the decompressed output would pass 16 MiB.
        /// </summary>
        public const int MaxInflated = 16777216;

        public OpType Type;
        public byte Color;                  // índice de la paleta
        public byte Radius;
        public readonly List<int> Xs = new List<int>();
        public readonly List<int> Ys = new List<int>();
        public readonly List<int> Index = new List<int>();   // Patch: índices lineales
        public readonly List<byte> Colors = new List<byte>(); // Patch: colores, paralelo a Index

        /// <summary>Trazo a partir de lo muestreado por el cliente; las listas se copian y el radio se acota a [0, 32].</summary>
        public static Op Stroke(byte color, int radius, IList<int> xs, IList<int> ys)
        {
            // MaxRadius fits the byte field.
            var op = new Op { Type = OpType.Stroke, Color = color, Radius = (byte)System.Math.Max(0, System.Math.Min(CanvasModel.MaxRadius, radius)) };
            op.Xs.AddRange(xs);
            op.Ys.AddRange(ys);
            return op;
        }

        public static Op FillAt(byte color, int x, int y)
        {
            var op = new Op { Type = OpType.Fill, Color = color };
            op.Xs.Add(x); op.Ys.Add(y);
            return op;
        }

        public static Op ClearAll(byte color) { return new Op { Type = OpType.Clear, Color = color }; }

        /// <summary>
        /// Aplica la operación al lienzo; con <paramref name="wantUndo"/> devuelve los cambios hechos, si no null.
        /// </summary>
        public Changes Apply(CanvasModel canvas, bool wantUndo)
        {
            Changes changes = wantUndo ? new Changes() : null;
            // Color arrives unchecked from the network, so it is masked to a palette index; for
            // example 18 becomes 2.
            byte color = (byte)(Color & 15);
            switch (Type)
            {
                case OpType.Stroke:
                    canvas.Polyline(Xs, Ys, Radius, color, changes);
                    break;
                case OpType.Fill:
                    // Fill uses only the first point, and an op with no points does nothing.
                    if (Xs.Count > 0 && Ys.Count > 0) { canvas.Fill(Xs[0], Ys[0], color, changes); }
                    break;
                case OpType.Clear:
                    canvas.Clear(color, changes);
                    break;
                case OpType.Patch:
                    canvas.Patch(Index, Colors, changes);
                    break;
            }
            return changes;
        }

        /// <summary>La inversa de un conjunto de cambios, para deshacer sin guardar el lienzo entero.</summary>
        public static Op Inverse(Changes changes)
        {
            // Changes from a single Apply hold each index at most once, because Set records a
            // pixel only when its color really changes, so this patch never has duplicate indices.
            var op = new Op { Type = OpType.Patch };
            op.Index.AddRange(changes.Index);
            op.Colors.AddRange(changes.Old);
            return op;
        }

        public void Write(BinaryWriter w)
        {
            w.Write((byte)Type);
            w.Write(Color);
            w.Write(Radius);
            if (Type == OpType.Patch)
            {
                int n = System.Math.Min(Index.Count, Colors.Count);
                var idx = new int[n];
                var col = new byte[n];
                for (int i = 0; i < n; i++) { idx[i] = Index[i]; col[i] = Colors[i]; }
                // Array.Sort(keys, items) moves each color along with its index. Any duplicate
                // index would produce a zero delta, which Read rejects as damaged.
                System.Array.Sort(idx, col); // índices crecientes: deltas pequeños

                w.Write(n);
                // Starting from -1 makes the first delta index + 1. For indices 5, 6, 10 the
                // deltas are 6, 1, 4, so every valid delta is at least 1.
                int prev = -1;
                for (int i = 0; i < n; i++)
                {
                    WriteVarint(w, (uint)(idx[i] - prev)); // delta >= 1
                    prev = idx[i];
                }
                // Colors are packed two per byte, the lower-numbered entry in the low nibble.
                // Colors 3 and 12 give 0xC3, and with an odd count the last high nibble is 0.
                for (int i = 0; i < n; i += 2)
                {
                    int hi = i + 1 < n ? col[i + 1] & 15 : 0;
                    w.Write((byte)((col[i] & 15) | (hi << 4)));
                }
            }
            else
            {
                int n = System.Math.Min(Xs.Count, Ys.Count);
                w.Write((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    // Coordinates are clamped into the uint16 range, so a negative coordinate such
                    // as -5 goes out as 0.
                    w.Write((ushort)System.Math.Max(0, System.Math.Min(ushort.MaxValue, Xs[i])));
                    w.Write((ushort)System.Math.Max(0, System.Math.Min(ushort.MaxValue, Ys[i])));
                }
            }
        }

        /// <summary>Lanza una excepción ante cualquier formato raro.</summary>
        public static Op Read(BinaryReader r)
        {
            // The type byte is not checked yet; unknown values are rejected after the patch
            // branch.
            var op = new Op { Type = (OpType)r.ReadByte(), Color = r.ReadByte(), Radius = r.ReadByte() };
            if (op.Type == OpType.Patch)
            {
                int n = r.ReadInt32();
                if (n < 0 || n > MaxPatch) { throw new InvalidDataException("parche demasiado grande"); }
                // The sum is a long so that adding uint deltas cannot overflow before it is
                // compared with int.MaxValue.
                long acc = -1;
                for (int i = 0; i < n; i++)
                {
                    uint delta = ReadVarint(r);
                    acc += delta;
                    if (delta == 0 || acc > int.MaxValue) { throw new InvalidDataException("parche dañado"); }
                    op.Index.Add((int)acc);
                }
                // The colors follow the indices as (n + 1) / 2 packed bytes, decoded in the same
                // nibble order Write uses.
                for (int i = 0; i < n; i += 2)
                {
                    byte b = r.ReadByte();
                    op.Colors.Add((byte)(b & 15));
                    if (i + 1 < n) { op.Colors.Add((byte)(b >> 4)); }
                }
                return op;
            }
            if (op.Type != OpType.Stroke && op.Type != OpType.Fill && op.Type != OpType.Clear)
            {
                throw new InvalidDataException("operación desconocida");
            }
            int count = r.ReadUInt16();
            if (count > MaxPoints) { throw new InvalidDataException("demasiados puntos"); }
            for (int i = 0; i < count; i++)
            {
                op.Xs.Add(r.ReadUInt16());
                op.Ys.Add(r.ReadUInt16());
            }
            return op;
        }

        /// <summary>
        /// Paquete entero de un mensaje: [uint16 nº de operaciones][operaciones], con un byte de formato delante:
        /// crudo si es pequeño, deflate a partir de CompressFrom bytes.
        /// </summary>
        public static byte[] Serialize(IList<Op> ops)
        {
            byte[] raw;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write((ushort)ops.Count);
                foreach (var op in ops) { op.Write(w); }
                w.Flush();
                raw = ms.ToArray();
            }

            using (var ms = new MemoryStream())
            {
                if (raw.Length < CompressFrom)
                {
                    ms.WriteByte(FormatRaw);
                    ms.Write(raw, 0, raw.Length);
                    return ms.ToArray();
                }
                ms.WriteByte(FormatDeflate);
                // leaveOpen keeps ms usable after the DeflateStream is disposed, and disposing it
                // flushes the final block before ToArray runs.
                using (var def = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                {
                    def.Write(raw, 0, raw.Length);
                }
                return ms.ToArray();
            }
        }

        /// <summary>Lanza InvalidDataException ante cualquier carga rara.</summary>
        public static List<Op> Deserialize(byte[] data, int maxOps)
        {
            if (data == null || data.Length == 0) { throw new InvalidDataException("mensaje vacío"); }
            byte[] raw;
            if (data[0] == FormatRaw)
            {
                // The copy leaves out the leading format byte, so raw starts at the op count.
                raw = new byte[data.Length - 1];
                System.Buffer.BlockCopy(data, 1, raw, 0, raw.Length);
            }
            else if (data[0] == FormatDeflate)
            {
                raw = Inflate(data, 1, MaxInflated);
            }
            else { throw new InvalidDataException("formato desconocido"); }

            var ops = new List<Op>();
            using (var ms = new MemoryStream(raw))
            using (var r = new BinaryReader(ms))
            {
                int n = r.ReadUInt16();
                // The op count is checked against the caller's limit before any op is read.
                if (n > maxOps) { throw new InvalidDataException("demasiadas operaciones"); }
                for (int i = 0; i < n; i++) { ops.Add(Read(r)); }
            }
            return ops;
        }

        /// <summary>LEB128 sin signo.</summary>
        private static void WriteVarint(BinaryWriter w, uint value)
        {
            // Each byte carries 7 bits, lowest bits first, and the high bit means more bytes
            // follow. For example 300 is written as 0xAC 0x02.
            while (value >= 0x80) { w.Write((byte)(value | 0x80)); value >>= 7; }
            w.Write((byte)value);
        }

        private static uint ReadVarint(BinaryReader r)
        {
            uint value = 0;
            // At most five bytes are read, with shifts 0 through 28, which covers 32 bits. A fifth
            // byte with its continuation bit still set throws.
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = r.ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) { return value; }
            }
            throw new InvalidDataException("número dañado");
        }

        private static byte[] Inflate(byte[] data, int offset, int maxBytes)
        {
            using (var src = new MemoryStream(data, offset, data.Length - offset))
            using (var def = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress))
            using (var dst = new MemoryStream())
            {
                var buf = new byte[16 * 1024];
                int read;
                while ((read = def.Read(buf, 0, buf.Length)) > 0)
                {
                    // The limit is checked before each write, so dst never grows past maxBytes,
                    // whatever the compression ratio of the input.
                    if (dst.Length + read > maxBytes) { throw new InvalidDataException("mensaje demasiado grande"); }
                    dst.Write(buf, 0, read);
                }
                return dst.ToArray();
            }
        }
    }
}
