namespace TALRONOR.Stats.Obituaries
{
    /// <summary>Dónde ve cada cliente las esquelas.</summary>
    public enum ObituaryChannelMode
    {
        Chat,
        TopLeft,
        Both
    }
}
