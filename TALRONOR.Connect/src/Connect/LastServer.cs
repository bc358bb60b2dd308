/*
 * Holds the last server the player joined and the character used, and round-trips it as one
 * tab-separated text line. Serialize writes a version tag and six fields. Parse reads only the
 * first line and needs at least seven fields with a matching tag. It parses the kind and both
 * integers, then returns null unless IsValid accepts the result. SaveTo writes a temporary file
 * and then swaps it in. LoadFrom returns null when the file is missing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TALRONOR.Connect
{
    // El último servidor al que entró el jugador y el personaje con el que
    // lo hizo: lo que necesita el botón de entrada rápida del menú principal.
    public sealed class LastServer
    {
        /// <summary>
        /// Written as the first field. Parse rejects any line whose first field differs.
        /// </summary>
        private const string Version = "v1";

        public ServerKind Kind;
        public string Address = string.Empty;
        public int Port;
        public string Name = string.Empty;
        public string Character = string.Empty;
        public int CharacterSource;

        public string Label
        {
            get
            {
                // With no name, a dedicated server shows as its address and port. For example,
                // Address "myhost" and Port 2456 give "myhost:2456". Other kinds show the address
                // alone.
                if (!string.IsNullOrEmpty(Name)) return Name;
                return Kind == ServerKind.Dedicated ? Address + ":" + Port.ToString(CultureInfo.InvariantCulture) : Address;
            }
        }

        public bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(Address)) return false;
                switch (Kind)
                {
                    case ServerKind.Dedicated:
                        // A dedicated port must fit in 1..65535.
                        return Port > 0 && Port <= ushort.MaxValue;
                    case ServerKind.Steam:
                        ulong id;
                        // NumberStyles.None accepts only plain digits, so "+5" or " 5" fail. An id
                        // of 0 is also rejected.
                        return ulong.TryParse(Address, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id != 0UL;
                    default:
                        // Any other kind only needs a non-empty address.
                        return true;
                }
            }
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // Field order is version, kind, address, port, name, character, source. Parse reads
            // the same indexes 0..6.
            sb.Append(Version).Append('\t');
            sb.Append(Kind.ToString()).Append('\t');
            sb.Append(Clean(Address)).Append('\t');
            sb.Append(Port.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(Clean(Name)).Append('\t');
            sb.Append(Clean(Character)).Append('\t');
            sb.Append(CharacterSource.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static LastServer Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // el fichero lo pueden editar a mano: lo que venga de más se
            // ignora, pero el formato mínimo tiene que cuadrar.
            string t = text.Trim('\uFEFF', '\r', '\n', ' ');
            // Only the first line counts, and any further lines are ignored.
            int nl = t.IndexOf('\n');
            if (nl >= 0) t = t.Substring(0, nl).TrimEnd('\r');
            string[] f = t.Split('\t');
            // Fields beyond the seventh are ignored.
            if (f.Length < 7 || f[0] != Version) return null;

            ServerKind kind;
            if (!TryKind(f[1], out kind)) return null;
            int port;
            if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) return null;
            int src;
            if (!int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out src)) return null;

            LastServer l = new LastServer
            {
                Kind = kind,
                Address = f[2].Trim(),
                Port = port,
                Name = f[4].Trim(),
                Character = f[5].Trim(),
                CharacterSource = src
            };
            // A line that parses but fails IsValid is treated like a malformed one.
            return l.IsValid ? l : null;
        }

        // Escritura atómica: nunca se quedará un fichero a medias.
        public void SaveTo(string path)
        {
            // The temporary file sits next to the target, so the swap stays in the same folder.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Serialize() + "\n", new UTF8Encoding(false));
            // File.Replace swaps an existing file in one step, because File.Move on .NET Framework
            // fails if the destination exists.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static LastServer LoadFrom(string path)
        {
            return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : null;
        }

        private static bool TryKind(string text, out ServerKind kind)
        {
            // Names are compared ignoring case, so a hand-edited "steam" still matches.
            foreach (ServerKind k in (ServerKind[])System.Enum.GetValues(typeof(ServerKind)))
            {
                if (string.Equals(k.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    kind = k;
                    return true;
                }
            }
            // An out value has to be assigned. It means nothing when the method returns false.
            kind = ServerKind.Dedicated;
            return false;
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length);
            // Tabs and line breaks would break the field split, so they become spaces. The result
            // is trimmed and then cut to 120 characters.
            foreach (char c in s) sb.Append(c == '\t' || c == '\r' || c == '\n' ? ' ' : c);
            string r = sb.ToString().Trim();
            return r.Length > 120 ? r.Substring(0, 120) : r;
        }
    }
}
