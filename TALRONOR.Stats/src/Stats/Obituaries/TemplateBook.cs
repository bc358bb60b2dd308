namespace TALRONOR.Stats.Obituaries
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Banco de plantillas de obituarios. Es texto puro (sin Unity ni Harmony):
    /// parsear, validar y muestrear es testeable.
    ///
    /// Formato: una plantilla por línea, <c>causa: texto {marca}</c>.
    /// <c>#</c> comenta líneas completas. Las causas se prueban en orden
    /// (específica → general) y el servidor cae por la cadena hasta dar
    /// con una plantilla, así que el orden del archivo importa.
    /// </summary>
    public sealed class TemplateBook
    {
        /// <summary>
        /// Over-long templates are dropped whole, never cut down. Once a cause holds
        /// MaxTemplatesPerCause entries, later lines for it are skipped without a warning.
        /// </summary>
        public const int MaxTemplateLength = 300;
        public const int MaxTemplatesPerCause = 200;

        /// <summary>Red de seguridad por si ninguna línea valida.</summary>
        public const string FallbackTemplate = "{jugador} se fue a Valhalla.";

        const string DefaultResource = "TALRONOR.Stats.obituaries.default.txt";
        static string s_defaultText;

        /// <summary>
        /// Ordinal keys. Parse lowercases every cause, so For and Pick only match lowercase cause
        /// names.
        /// </summary>
        readonly Dictionary<string, List<string>> _templates =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>Avisos del último análisis, listos para escribirse al log.</summary>
        public List<string> Warnings { get; } = new List<string>();

        public int Count => _templates.Values.Sum(l => l.Count);
        public int CauseCount => _templates.Count;

        /// <summary>Plantillas de una causa exacta; vacía si no las hay.</summary>
        public IReadOnlyList<string> For(string cause)
        {
            return cause != null && _templates.TryGetValue(cause, out List<string> list) ? list : Array.Empty<string>();
        }

        /// <summary>
        /// Parsea un banco de texto. Nunca lanza: las líneas malas se saltan
        /// y quedan anotadas en <see cref="Warnings"/>.
        /// </summary>
        public static TemplateBook Parse(string text)
        {
            TemplateBook book = new TemplateBook();
            if (string.IsNullOrEmpty(text)) return book;

            // CRLF and lone CR both become LF, so the line numbers in warnings match the file
            // whatever line ending it uses.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                // Trims, strips a leading BOM, then trims again, so a BOM followed by spaces still
                // leaves a clean line.
                string line = lines[n].Trim().TrimStart('\uFEFF').Trim();
                if (line.Length == 0 || line[0] == '#' || line.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }

                string where = "línea " + (n + 1) + ": ";
                // Splits at the first colon only, so the template text may contain colons. A colon
                // at index 0 (empty cause) is rejected like a missing one.
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    book.Warnings.Add(where + "falta 'causa:' al principio (se ignora)");
                    continue;
                }

                string cause = line.Substring(0, colon).Trim().ToLowerInvariant();
                string template = line.Substring(colon + 1).Trim();

                if (!CauseMap.IsKnown(cause))
                {
                    book.Warnings.Add(where + "causa desconocida '" + cause + "' (se ignora)");
                    continue;
                }
                if (template.Length == 0)
                {
                    book.Warnings.Add(where + "plantilla vacía (se ignora)");
                    continue;
                }
                if (template.Length > MaxTemplateLength)
                {
                    book.Warnings.Add(where + "más de " + MaxTemplateLength + " caracteres (se ignora)");
                    continue;
                }

                // Formatter warnings are only reported. The template is still added below.
                foreach (string warning in ObituaryFormatter.Validate(template, cause))
                {
                    book.Warnings.Add(where + warning);
                }

                if (!book._templates.TryGetValue(cause, out List<string> list))
                {
                    list = new List<string>();
                    book._templates[cause] = list;
                }
                // The first MaxTemplatesPerCause valid lines, in file order, are the ones kept.
                if (list.Count < MaxTemplatesPerCause) list.Add(template);
            }

            return book;
        }

        /// <summary>
        /// Recorre la cadena y devuelve una plantilla: idéntico resultado
        /// para el mismo <paramref name="rng"/> (tests) y al azar en vivo.
        /// </summary>
        public string Pick(IList<string> chain, Random rng)
        {
            if (chain != null)
            {
                // The first cause in the chain with at least one template wins, so callers must
                // order the chain from specific to general.
                foreach (string cause in chain)
                {
                    if (cause != null
                        && _templates.TryGetValue(cause, out List<string> list)
                        && list.Count > 0)
                    {
                        // With a null rng this always returns the first template of that cause,
                        // which keeps the result deterministic.
                        return list[rng != null ? rng.Next(list.Count) : 0];
                    }
                }
            }
            // Reached for a null chain, an empty chain, or a chain where no cause has templates.
            return FallbackTemplate;
        }

        /// <summary>Texto del banco incluido en el ensamblado.</summary>
        public static string DefaultText
        {
            // Cached after the first read, including the minimal bank, so a missing resource is
            // not looked up again.
            get { return s_defaultText ?? (s_defaultText = ReadResource() ?? FallbackFileText); }
        }

        public static TemplateBook Defaults()
        {
            return Parse(DefaultText);
        }

        static string ReadResource()
        {
            try
            {
                using (Stream stream = typeof(TemplateBook).Assembly
                           .GetManifestResourceStream(DefaultResource))
                {
                    if (stream == null) return null;
                    // BOM detection is on, so a BOM picks the encoding and is consumed. Without
                    // one the text is read as UTF-8.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                // Sin banco embebido se usa el banco mínimo.
                return null;
            }
        }

        /// <summary>Si ni el recurso embebido se leyó: un banco mínimo aceptable para no quedarse mudo.</summary>
        const string FallbackFileText =
            "# talronor.stats: no se encontró el recurso de plantillas por defecto\n" +
            CauseMap.Unknown + ": " + FallbackTemplate + "\n";
    }
}
