// Stand-in of the game's network manager: server or client role of this process.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;
    public static bool m_isDedicated;

    public void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
}
