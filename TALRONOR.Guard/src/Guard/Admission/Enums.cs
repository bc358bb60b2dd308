namespace TALRONOR.Guard.Admission
{
    /// <summary>Mods del cliente que no están en ninguna lista de la política.</summary>
    public enum UnknownModsMode { Reject, Warn }

    /// <summary>Strict = se comprueba el SHA-256 cuando la política lo fija; Off = se ignoran los hashes.</summary>
    public enum HashMode { Strict, Off }

    /// <summary>Qué hace el servidor si él mismo no cumple su política.</summary>
    public enum SelfCheckMode { Strict, Warn }

    /// <summary>Regla de versión de un mod requerido.</summary>
    public enum VersionMode { Exact, MinorCompatible, AtLeast, Ignore }

    /// <summary>Motivo de rechazo de un cliente.</summary>
    public enum ReasonCode { Missing, Version, Hash, Forbidden, Unknown, ServerOnly, FailedLoad, NoManifest, Protocol, Hmac, Internal, ServerMisconfig, Patcher }
}
