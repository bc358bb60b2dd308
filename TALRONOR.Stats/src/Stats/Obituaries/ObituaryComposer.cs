using TALRONOR.Stats.Deaths;

namespace TALRONOR.Stats.Obituaries
{
    /// <summary>
    /// Redacta la esquela de un informe de muerte: elige plantilla y rellena huecos.
    /// Pura (sin estado): la suerte entra por <see cref="TemplateBook.Pick"/> y el
    /// resto del informe —saneado aquí— basta para los campos.
    /// </summary>
    public static class ObituaryComposer
    {
        public static string Compose(TemplateBook book, DeathReport report, string victim,
                                     System.Random rng)
        {
            // Clean the report once here, so that both the cause chain and the placeholder values
            // see the same cleaned fields.
            DeathReport clean = (report ?? new DeathReport()).Sanitized();
            // With no book, an empty TemplateBook is used, so a call before loading does not
            // throw.
            string template = (book ?? new TemplateBook()).Pick(CauseMap.Chain(clean), rng);
            return ObituaryFormatter.Fill(template, ObituaryFormatter.Values(clean, victim));
        }
    }
}
