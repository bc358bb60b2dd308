// Stand-in of the game's version constants (the host or a test may set them).
public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}

public class Version
{
    public static GameVersion CurrentVersion = new GameVersion(1, 0, 0);
    public static uint m_networkVersion = 1;
}
