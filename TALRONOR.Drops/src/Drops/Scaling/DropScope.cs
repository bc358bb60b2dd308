using System.Collections.Generic;

namespace TALRONOR.Drops.Scaling
{
    /// <summary>Quién genera el drop en curso.</summary>
    public enum DropSource
    {
        /// <summary>Sin ámbito abierto: la tabla la llamó código desconocido.</summary>
        None,
        CharacterDrop,
        Pickable,
        MineRock,
        MineRock5,
        TreeBase,
        TreeLog,
        DropOnDestroyed,
        LootSpawner,
        Container,
        Fishing,
        Beehive,
        Sap,
    }

    /// <summary>
    /// Ámbitos de drop anidados alrededor de cada evento. Con neutralize, Game.m_resourceRate vale 1
    /// dentro del ámbito y se repone al salir.
    /// </summary>
    public static class DropScope
    {
        private struct Frame
        {
            public DropSource Source;
            public bool Neutralized;
            public float SavedRate;
        }

        private static readonly Stack<Frame> s_frames = new Stack<Frame>();

        public static DropSource Current => s_frames.Count == 0 ? DropSource.None : s_frames.Peek().Source;

        public static void Enter(DropSource source, bool neutralize)
        {
            s_frames.Push(new Frame { Source = source, Neutralized = neutralize, SavedRate = Game.m_resourceRate });
            if (neutralize) Game.m_resourceRate = 1f;
        }

        public static void Exit()
        {
            // Un Exit sin Enter no hace nada.
            if (s_frames.Count == 0) return;
            Frame frame = s_frames.Pop();
            if (frame.Neutralized) Game.m_resourceRate = frame.SavedRate;
        }
    }
}
