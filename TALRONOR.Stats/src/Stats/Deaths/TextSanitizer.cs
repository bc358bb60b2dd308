using System;
using System.Text;

namespace TALRONOR.Stats.Deaths
{
    /// <summary>
    /// Pure text hygiene for names that are stored and re-displayed. A killer name is treated as hostile
    /// text: markup characters are dropped, runs of whitespace are collapsed, and the length is clamped
    /// before it is stored or rendered. Cyrillic, Han and other non-Latin letters are preserved untouched.
    /// </summary>
    public static class TextSanitizer
    {
        /// <summary>Longest free-text name that is stored or displayed.</summary>
        public const int MaxNameLength = 32;

        /// <summary>A vanilla '$mob_*' token is short; anything longer is hostile, not a mob.</summary>
        public const int MaxTokenLength = 64;

        /// <summary>
        /// Remove markup and control characters, collapse whitespace, and clamp. Used where surrounding
        /// text is safe and a rejected character should simply disappear.
        /// </summary>
        public static string FreeText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || maxLength <= 0)
            {
                return string.Empty;
            }

            // Capacity is only a hint; the loop below enforces the real cap.
            StringBuilder sb = new StringBuilder(Math.Min(text.Length, maxLength));
            bool pendingSpace = false;
            foreach (char c in text)
            {
                if (c == '$' || c == '<' || c == '>' || c == '{' || c == '}')
                {
                    continue; // markup / formatting - dropped, never stored or shown
                }

                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    // Whitespace at the start never sets a pending space, so leading blanks are
                    // dropped and inner runs become one space.
                    pendingSpace = sb.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    // A space is written only if a following character still fits, so output never
                    // ends in a space at the cap.
                    if (sb.Length + 1 >= maxLength)
                    {
                        break;
                    }

                    sb.Append(' ');
                    pendingSpace = false;
                }

                sb.Append(c);
                if (sb.Length >= maxLength)
                {
                    break;
                }
            }

            // Cutting at the cap can split a surrogate pair; dropping the lone high half keeps the
            // string valid UTF-16.
            if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1])) // never leave a half surrogate pair
            {
                sb.Length--;
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Keep a '$mob_*' token intact, since the client localises it against its own catalogue. Anything
        /// that is not a plain <c>$word</c> token of word characters within bounds is returned empty: no
        /// markup, braces or whitespace ever reaches the UI.
        /// </summary>
        public static string Token(string text)
        {
            // The length check counts the '$', so a token is between 2 and 64 characters.
            if (string.IsNullOrEmpty(text) || text.Length < 2 || text.Length > MaxTokenLength)
            {
                return string.Empty;
            }

            if (text[0] != '$')
            {
                return string.Empty;
            }

            for (int i = 1; i < text.Length; i++)
            {
                if (!IsWordChar(text[i]))
                {
                    return string.Empty;
                }
            }

            return text;
        }

        /// <summary>
        /// The cleanse for a mob name. A '$mob_*' token survives so the client renders it through its own
        /// catalogue; anything else is free text held to the display cap.
        /// </summary>
        public static string MobName(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string trimmed = text.Trim();
            // Anything starting with '$' must be a valid token or becomes empty; it is never
            // softened into free text.
            return trimmed.Length > 0 && trimmed[0] == '$'
                ? Token(trimmed)
                : FreeText(trimmed, MaxNameLength);
        }

        /// <summary>
        /// A strict identifier: short and made only of letters, digits and underscore, so a stored value
        /// cannot break the ';' record schema and carries no markup.
        /// </summary>
        public static string Identifier(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length > maxLength)
            {
                return string.Empty;
            }

            foreach (char c in text)
            {
                if (!IsWordChar(c))
                {
                    return string.Empty;
                }
            }

            return text;
        }

        public static bool IsWordChar(char c)
        {
            // Only ASCII letters and digits count, so non-Latin letters fail here even though
            // FreeText keeps them.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
        }
    }
}
