namespace TALRONOR.Photo
{
    /// <summary>
    /// Por qué no se entra en modo foto o por qué se sale. En minúsculas, el nombre es la clave
    /// talronor_photo_deny_&lt;nombre&gt; o talronor_photo_exit_&lt;nombre&gt;.
    /// </summary>
    internal enum PhotoDenial
    {
        None = 0,
        User,
        PatchesMissing,
        Disabled,
        ConfigNotReady,
        NoPlayer,
        FreeFly,
        CameraBusy,
        UiOpen,
        Dead,
        Cutscene,
        Teleporting,
        Swimming,
        Combat,
        Error,
        Menu,
        Damaged,
        Sensed
    }
}
