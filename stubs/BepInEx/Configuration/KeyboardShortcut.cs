// Stand-in of the mod loader's KeyboardShortcut: a main key with modifiers, written as "Key + Mod".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        readonly KeyCode[] m_allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_allKeys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey => m_allKeys != null && m_allKeys.Length > 0 ? m_allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", m_allKeys.Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string str)
        {
            // Only ArgumentException is caught and nothing is logged, so a null string throws.
            // BepInEx catches any SystemException, logs an error and returns Empty.
            try
            {
                KeyCode[] keys = str.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }
        public override string ToString() => Serialize();
    }
}
