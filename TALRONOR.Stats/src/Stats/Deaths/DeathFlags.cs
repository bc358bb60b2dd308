namespace TALRONOR.Stats.Deaths
{
    /// <summary>Marcas de una muerte; viajan como int en el informe.</summary>
    [System.Flags]
    public enum DeathFlags
    {
        None = 0,
        /// <summary>El atacante era una criatura domesticada.</summary>
        Tamed = 1,
        /// <summary>El atacante era un jefe.</summary>
        Boss = 2,
        /// <summary>Lo mató otro jugador (JcJ).</summary>
        Player = 4,
        /// <summary>Se mató él mismo.</summary>
        Self = 8,
        /// <summary>Daño continuo (quemado, envenenado) con origen conocido.</summary>
        Dot = 16,
        /// <summary>Sin culpable: el entorno.</summary>
        Environment = 32,
        /// <summary>Lo empujaron a la caída.</summary>
        Pushed = 64,
    }
}
