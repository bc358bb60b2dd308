namespace TALRONOR.BuildCam
{
    /// <summary>
    /// Por qué no se entra en la cámara o por qué se sale. En minúsculas, el nombre es la clave de texto
    /// talronor_buildcam_deny_&lt;nombre&gt; o talronor_buildcam_exit_&lt;nombre&gt;.
    /// </summary>
    internal enum Denial
    {
        None = 0,
        User,
        Disabled,
        ConfigNotReady,
        PatchesMissing,
        ForeignPatches,
        NoPlayer,
        Dead,
        Attached,
        Cutscene,
        Teleporting,
        Swimming,
        UiOpen,
        FreeFly,
        Combat,
        Damaged,
        Idle,
        NoStation,
        NoTool,
        CameraBusy,
        Error
    }
}
