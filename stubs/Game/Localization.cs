// Stand-in of the game's localisation: a word table; "$key" tokens are replaced, unknown ones come back as "[$key]".
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    // Un token acaba donde lo acaba el localizador del juego: en espacio, paréntesis, signos o ".".
    static readonly Regex s_token = new Regex(@"\$[^ (){}\[\]+\-!?/\\&%,.:=<>\n]+");

    public string GetSelectedLanguage() => "Spanish";

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        return s_token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string w) ? w : "[" + m.Value + "]");
    }
}
