namespace TALRONOR.Slots.Core
{
    /// <summary>
    /// Cómo se limitan las filas del inventario: Legal (filas base más una por llave que tenga el
    /// jugador), Fijo (un máximo fijo) o Libre (sin límite del mod).
    /// </summary>
    public enum RowsCapMode
    {
        Legal,
        Fijo,
        Libre
    }
}
