namespace TALRONOR.Connect
{
    // Tipo de servidor recordado; el nombre es el campo "Kind" de talronor.connect.last.txt.
    public enum ServerKind
    {
        Dedicated,
        Steam,
        PlayFab
    }
}
