using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TALRONOR.Guard.Admission
{
    /// <summary>A loaded plugin as the client reports it.</summary>
    public sealed class PluginEntry
    {
        public string Guid = string.Empty;
        public string Name = string.Empty;
        public string Version = string.Empty;
        public string Sha256 = string.Empty;
    }

    /// <summary>A DLL under BepInEx/patchers (path relative to that folder, lower-case).</summary>
    public sealed class PatcherEntry
    {
        public string RelPath = string.Empty;
        public string Sha256 = string.Empty;
    }

    /// <summary>
    /// What the client sends at admission: game, network and Guard versions, loaded plugins,
    /// dependency errors and patchers, signed with an HMAC keyed by the server's nonce.
    /// </summary>
    public sealed class Manifest
    {
        public string GameVersion = string.Empty;
        public uint NetworkVersion;
        public string GuardVersion = string.Empty;
        public List<PluginEntry> Plugins = new List<PluginEntry>();
        public List<string> DependencyErrors = new List<string>();
        public List<PatcherEntry> Patchers = new List<PatcherEntry>();
        public string Hmac = string.Empty;

        /// <summary>Every field but the HMAC, in a fixed order with length-prefixed strings.</summary>
        private byte[] Canonical()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                WriteFields(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        private void WriteFields(BinaryWriter w)
        {
            w.Write(GameVersion ?? string.Empty);
            w.Write(NetworkVersion);
            w.Write(GuardVersion ?? string.Empty);
            w.Write(Plugins.Count);
            foreach (PluginEntry p in Plugins)
            {
                w.Write(p.Guid ?? string.Empty);
                w.Write(p.Name ?? string.Empty);
                w.Write(p.Version ?? string.Empty);
                w.Write(p.Sha256 ?? string.Empty);
            }
            w.Write(DependencyErrors.Count);
            foreach (string e in DependencyErrors) w.Write(e ?? string.Empty);
            w.Write(Patchers.Count);
            foreach (PatcherEntry p in Patchers)
            {
                w.Write(p.RelPath ?? string.Empty);
                w.Write(p.Sha256 ?? string.Empty);
            }
        }

        /// <summary>HMAC-SHA256 of the canonical fields keyed by the nonce, as lower-case hex.</summary>
        public string ComputeHmac(byte[] nonce)
        {
            using (var h = new HMACSHA256(nonce ?? Array.Empty<byte>()))
            {
                return BitConverter.ToString(h.ComputeHash(Canonical())).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>Wire form: the fields, then the HMAC.</summary>
        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                WriteFields(w);
                w.Write(Hmac ?? string.Empty);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Reads the wire form; throws on truncated or malformed data.</summary>
        public static Manifest FromBytes(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                var m = new Manifest { GameVersion = r.ReadString(), NetworkVersion = r.ReadUInt32(), GuardVersion = r.ReadString() };
                for (int n = r.ReadInt32(); n > 0; n--)
                    m.Plugins.Add(new PluginEntry { Guid = r.ReadString(), Name = r.ReadString(), Version = r.ReadString(), Sha256 = r.ReadString() });
                for (int n = r.ReadInt32(); n > 0; n--)
                    m.DependencyErrors.Add(r.ReadString());
                for (int n = r.ReadInt32(); n > 0; n--)
                    m.Patchers.Add(new PatcherEntry { RelPath = r.ReadString(), Sha256 = r.ReadString() });
                m.Hmac = r.ReadString();
                return m;
            }
        }
    }

    /// <summary>Splits bytes into numbered chunks; the Assembler puts them back together.</summary>
    public static class Chunker
    {
        public const int DefaultChunkSize = 8 * 1024;

        public static List<byte[]> Split(byte[] data, int chunkSize)
        {
            var chunks = new List<byte[]>();
            for (int pos = 0; pos < data.Length || chunks.Count == 0; pos += chunkSize)
            {
                int len = Math.Max(0, Math.Min(chunkSize, data.Length - pos));
                var chunk = new byte[len];
                Array.Copy(data, pos, chunk, 0, len);
                chunks.Add(chunk);
            }
            return chunks;
        }

        public sealed class Assembler
        {
            private byte[][] _parts;
            private int _received;

            public int Total => _parts == null ? 0 : _parts.Length;
            public bool IsComplete => _parts != null && _received == _parts.Length;

            /// <summary>Takes chunk index of total; false for a chunk that does not fit the others.</summary>
            public bool Add(int index, int total, byte[] data)
            {
                if (total <= 0 || total > 4096 || index < 0 || index >= total || data == null) return false;
                if (_parts == null) _parts = new byte[total][];
                if (total != _parts.Length) return false;
                if (_parts[index] == null) _received++;
                _parts[index] = data;
                return true;
            }

            public byte[] Result()
            {
                if (!IsComplete) return null;
                using (var ms = new MemoryStream())
                {
                    foreach (byte[] part in _parts) ms.Write(part, 0, part.Length);
                    return ms.ToArray();
                }
            }
        }
    }
}
