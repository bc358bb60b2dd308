// Stand-in of the game's characters and the local player: what the parts read and call.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>What was shown, newest last.</summary>
    public List<string> m_shown = new List<string>();

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(Localization.instance.Localize(text));
}

public class Character : MonoBehaviour
{
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.IsTeleportable();

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // Coloca una copia de la pieza delante del jugador.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        GameObject placed = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        placed.SetActive(true);
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
