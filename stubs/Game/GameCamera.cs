// Stand-in of the game's camera: each frame it places the camera behind and above the local player.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_minWaterDistance = 0.3f;
    public float m_distance = 4f;
    public float m_zoomSens = 10f;
    public int m_blockCameraMask;
    public Camera m_camera;
    public Camera m_skyCamera;
    public bool m_freeFly;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
        m_skyCamera = new GameObject("SkyCamera").AddComponent<Camera>();
        m_skyCamera.transform.SetParent(transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    public void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.deltaTime);
    }

    // Sin ventanas abiertas el ratón queda capturado para mirar.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool ui = InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || global::Console.IsVisible() || TextInput.IsVisible();
        ZCursor.LockState = ui ? CursorLockMode.None : CursorLockMode.Locked;
        if (ui) ZCursor.Show(); else ZCursor.Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer == null)
            return;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
        m_camera.nearClipPlane = Mathf.Max(m_nearClipPlaneMin, 0.3f);
    }

    // Detrás del jugador, a m_distance y a la altura de los ojos, mirando hacia donde mira.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        rot = player.m_eye != null ? player.m_eye.rotation : player.transform.rotation;
        Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
        // Only the eye's rotation and m_distance place the camera here. dt, m_blockCameraMask and
        // m_minWaterDistance go unused, so nothing pulls the camera in front of a wall or keeps it
        // above water, as the game's camera does.
        pos = eye - rot * Vector3.forward * m_distance;
    }
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>
/// Every point, type and wave factor gives a fixed -10000, so liquid always lies far below. The
/// game's version gives the liquid surface at the point.
/// </summary>
public static class Floating
{
    // Sin masas de agua propias: solo el nivel del mar del mundo.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => -10000f;
}

public class Heightmap : MonoBehaviour { }

public class PieceTable
{
    public System.Collections.Generic.List<GameObject> m_pieces = new System.Collections.Generic.List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public static System.Collections.Generic.List<CraftingStation> m_allStations = new System.Collections.Generic.List<CraftingStation>();
    public string m_name = string.Empty;
    public float m_rangeBuild = 20f;

    public void Awake() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange())
                return s;
        return null;
    }
}
