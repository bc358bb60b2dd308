// Stand-in of the game's sky, post effects and Steam: the sky is drawn from a day fraction through
// SetEnv (the stand-in keeps what it was last drawn with); Steam screenshots are counted.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "Clear";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static int s_lastFrame;
    public float m_dayLengthSec = 1200f;
    public float m_smoothDayFraction = 0.5f;
    public float m_sunHorizonTransitionH = 0.08f;
    public float m_sunHorizonTransitionL = 0.02f;
    public string m_forceEnv = string.Empty;
    public EnvSetup m_currentEnv = new EnvSetup();
    /// <summary>The day fraction and environment the sky was last drawn with.</summary>
    public float m_drawnDayFraction;
    public EnvSetup m_drawnEnv;

    public void Awake() => instance = this;

    public float GetDayFraction() => m_smoothDayFraction;
    public EnvSetup GetEnv(string name) => new EnvSetup { m_name = name };

    // El reloj del mundo avanza y el cielo se pinta con la hora real.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        m_smoothDayFraction = Mathf.Repeat(m_smoothDayFraction + Time.deltaTime / m_dayLengthSec, 1f);
        float day = m_smoothDayFraction > 0.25f && m_smoothDayFraction < 0.75f ? 1f : 0f;
        SetEnv(string.IsNullOrEmpty(m_forceEnv) ? m_currentEnv : GetEnv(m_forceEnv), day, 1f - day, 0f, 0f, Time.deltaTime);
        s_lastFrame = Time.frameCount;
    }

    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_drawnEnv = env;
        m_drawnDayFraction = m_smoothDayFraction;
    }
}

// La profundidad de campo del postproceso.
public class DepthOfField : Behaviour
{
    public float focalLength = 10f;
    public float aperture = 0.5f;
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    public DepthOfField m_dof;
    public bool m_dofAutoFocus = true;
    public int m_dofRayMask;

    public void Awake()
    {
        instance = this;
        m_dof = gameObject.AddComponent<DepthOfField>();
        m_dof.enabled = false;
    }
}

public static class SteamManager
{
    public static bool Initialized { get; set; }
}

namespace Steamworks
{
    public static class SteamScreenshots
    {
        /// <summary>How many screenshots were requested.</summary>
        public static int s_triggered;
        public static void TriggerScreenshot() => s_triggered++;
    }
}
