using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TALRONOR.Connect
{
    // Almacén de contraseñas por servidor. El fichero es de texto plano con
    // CADENAS CIFRADAS dentro; el cifrar/descifrar es inyectable (delegados)
    // para dos cosas: (1) el fichero no son contraseñas en claro y (2) NADA
    // del trato con las contraseñas pasa por un Process/comando externo: el
    // proceso que cifra es el del propio juego.
    //
    // Formato del fichero (una línea por servidor, siempre UTF-8 sin BOM):
    //     # comentarios libres
    //     host:2456	BASE64(DPAPI(contraseña en UTF-8))
    //
    // Varias líneas con el mismo servidor: gana la última. Líneas vacías, de
    // comentario o malformadas se ignoran.
    public sealed class PasswordStore
    {
        public const string Header = "# talronor.connect: contraseñas de servidor cifradas con DPAPI (solo este usuario de Windows en esta PC puede leerlas).";

        private readonly Func<byte[], byte[]> _protect;
        private readonly Func<byte[], byte[]> _unprotect;
        /// <summary>
        /// Keys are also lowercased by NormalizeKey, so lookups match regardless of case.
        /// </summary>
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PasswordStore(Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
        {
            if (protect == null) throw new ArgumentNullException("protect");
            if (unprotect == null) throw new ArgumentNullException("unprotect");
            _protect = protect;
            _unprotect = unprotect;
        }

        public int Count { get { return _entries.Count; } }

        public IEnumerable<string> Servers { get { return _entries.Keys; } }

        // Las claves de servidor se comparan sin importar mayúsculas (son
        // host:puerto o, en P2P, el lobby): Host.example:2456 y
        // host.example:2456 son el mismo server.
        public static string NormalizeKey(string server)
        {
            // A null server becomes an empty key, which Set rejects and Get never finds.
            return (server == null ? string.Empty : server.Trim()).ToLowerInvariant();
        }

        public void Set(string server, string password)
        {
            string key = NormalizeKey(server);
            // A tab or newline in the key would break the one-line-per-server format, so it is
            // rejected before encrypting.
            if (key.Length == 0 || key.IndexOf('\t') >= 0 || key.IndexOf('\n') >= 0 || string.IsNullOrEmpty(password))
                throw new ArgumentException("servidor o contraseña inválidos");
            byte[] cipher = _protect(Encoding.UTF8.GetBytes(password));
            // Only the Base64 of the ciphertext is kept in memory; decryption happens on each Get.
            _entries[key] = Convert.ToBase64String(cipher);
        }

        // null si no hay contraseña guardada O si no se pudo descifrar (DPAPI
        // solo descifra con la cuenta de Windows que cifró: copias de
        // fichero a otro PC/usuario no sirven).
        public string Get(string server)
        {
            string entry;
            if (!_entries.TryGetValue(NormalizeKey(server), out entry)) return null;
            try
            {
                byte[] plain = _unprotect(Convert.FromBase64String(entry));
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                // Any failure, whether bad Base64, DPAPI refusing, or wrong account, yields null
                // rather than an exception.
                return null;
            }
        }

        public bool Contains(string server)
        {
            return _entries.ContainsKey(NormalizeKey(server));
        }

        public bool Remove(string server)
        {
            return _entries.Remove(NormalizeKey(server));
        }

        public void Clear()
        {
            _entries.Clear();
        }

        // El orden es estable (ordinal sobre las claves) para que el
        // fichero no cambie entre versiones por reordenamiento del diccionario.
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Header);
            List<string> keys = new List<string>(_entries.Keys);
            // The sort is ordinal and case-insensitive, and keys are already lowercase, so equal
            // stores serialize to identical text.
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string key in keys)
                sb.Append(key).Append('\t').Append(_entries[key]).Append('\n');
            return sb.ToString();
        }

        // Devuelve cuántas líneas malformadas ignoró (las válidas se cargan igual).
        public int Load(string text)
        {
            // Existing entries are dropped even when the text is empty, so Load replaces the store
            // rather than merging.
            _entries.Clear();
            int broken = 0;
            if (string.IsNullOrEmpty(text)) return 0;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int tab = line.IndexOf('\t');
                // A tab at position 0 means an empty server, and a tab at the end means an empty
                // value; both count as damaged.
                if (tab <= 0 || tab == line.Length - 1)
                {
                    broken++;
                    continue;
                }
                string key = NormalizeKey(line.Substring(0, tab));
                // Everything after the first tab is the value. A later line with the same key
                // overwrites an earlier one.
                string value = line.Substring(tab + 1).Trim();
                try
                {
                    // This only checks the Base64 format; whether the entry decrypts is found out
                    // later in Get.
                    Convert.FromBase64String(value); // validación barata de la cadena
                }
                catch (FormatException)
                {
                    broken++;
                    continue;
                }
                _entries[key] = value;
            }
            return broken;
        }

        // Escritura atómica: fichero temporal en la misma carpeta y reemplazo
        // al final, por si el juego se cuelga a medio guardar que el
        // siguiente arranque no encuentre un fichero a medias.
        public void SaveTo(string path)
        {
            string tmp = path + ".tmp";
            // Written without a BOM, matching the format described above.
            File.WriteAllText(tmp, Serialize(), new UTF8Encoding(false));
            // File.Replace swaps an existing file in one step, so a crash never leaves the store
            // missing; File.Move on .NET Framework will not overwrite one.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // 0 si el fichero no existe.
        public int LoadFrom(string path)
        {
            return File.Exists(path) ? Load(File.ReadAllText(path, Encoding.UTF8)) : 0;
        }
    }
}
