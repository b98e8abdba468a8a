// Stand-in for Valheim's ZInput (no engine here): named game buttons bound to keys, read from UnityEngine.Input.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public class ButtonDef
    {
        public KeyCode m_key;
        public ButtonDef(KeyCode key) { m_key = key; }
        public string GetActionPath(bool prependKeyboard) { return KeyCodeToPath(m_key, prependKeyboard); }
    }

    static ZInput m_instance;
    public static ZInput instance => m_instance ?? (m_instance = new ZInput());
    /// <summary>
    /// Bindings here are fixed keyboard and mouse keys; the game's ZInput loads its bindings from
    /// settings, lets the player rebind them and also reads gamepads.
    /// </summary>
    readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>
    {
        { "Use", new ButtonDef(KeyCode.E) }, { "Hide", new ButtonDef(KeyCode.R) }, { "Jump", new ButtonDef(KeyCode.Space) },
        { "Crouch", new ButtonDef(KeyCode.LeftControl) }, { "Run", new ButtonDef(KeyCode.LeftShift) }, { "AltPlace", new ButtonDef(KeyCode.LeftShift) }, { "Inventory", new ButtonDef(KeyCode.Tab) },
        { "Map", new ButtonDef(KeyCode.M) }, { "Attack", new ButtonDef(KeyCode.Mouse0) }, { "Block", new ButtonDef(KeyCode.Mouse1) },
        { "Forward", new ButtonDef(KeyCode.W) }, { "Backward", new ButtonDef(KeyCode.S) }, { "Left", new ButtonDef(KeyCode.A) }, { "Right", new ButtonDef(KeyCode.D) },
    };

    static string KeyCodeToPath(KeyCode key, bool prependKeyboard) { return (prependKeyboard ? "<Keyboard>/" : "") + key.ToString().ToLowerInvariant(); }
    static bool Key(string name, out KeyCode key) { key = instance.m_buttons.TryGetValue(name, out var b) ? b.m_key : KeyCode.None; return key != KeyCode.None; }

    public static bool GetButton(string name) { return Key(name, out var k) && Input.GetKey(k); }
    public static bool GetButtonDown(string name) { return Key(name, out var k) && Input.GetKeyDown(k); }
    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
}
