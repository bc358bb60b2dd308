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

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
