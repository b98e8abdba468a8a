// Stand-in for Valheim's Chat (no engine here): chat lines print "[chat] <name>: <text>", NPC bubbles print "[raven] ..." (or "[chat] ...") and are kept until their time runs out.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each sender keeps at most one world text and each talker one NPC bubble, and LateUpdate drops
/// both once their timers pass. Ping messages reach the log but make no world text. Nothing is
/// drawn, unlike the game's chat window and speech bubbles.
/// </summary>
public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go, m_gui;
        public Vector3 m_position;
        public float m_timer;
        public Talker.Type m_type;
        public string m_name = "", m_text = "";
    }

    public class NpcText
    {
        public GameObject m_go, m_gui;
        public Vector3 m_offset;
        public float m_cullDistance, m_ttl, m_timeout;
        public string m_topic = "", m_text = "";
        public bool m_large;
    }

    public static Chat instance;
    public float m_hideDelay = 10f;
    public float m_worldTextTTL = 5f;
    float m_hideTimer = 9999f;
    bool m_focused;
    readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    readonly List<NpcText> m_npcTexts = new List<NpcText>();
    protected override string Tag => "[chat] ";

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() { return m_focused; }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        m_hideTimer = 0f;
        AddString((type == Talker.Type.Shout ? user.ToUpperInvariant() : user) + ": " + text);
    }

    public void SendText(Talker.Type type, string text)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        OnNewChatMessage(p.gameObject, ZNet.GetUID(), p.transform.position, type, p.GetPlayerName(), text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, string user, string text)
    {
        text = text.Replace('<', ' ').Replace('>', ' ');
        AddString(user, text, type);
        if (type == Talker.Type.Ping) return;
        m_worldTexts.RemoveAll(w => w.m_talkerID == senderID);
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = senderID, m_go = go, m_position = pos, m_type = type, m_name = user, m_text = text });
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        m_hideTimer += dt;
        foreach (var w in m_worldTexts) { w.m_timer += dt; if (w.m_go != null) w.m_position = w.m_go.transform.position; }
        m_worldTexts.RemoveAll(w => w.m_timer > m_worldTextTTL);
        foreach (var n in m_npcTexts) n.m_timeout += dt;
        m_npcTexts.RemoveAll(n => n.m_go == null || n.m_timeout > n.m_ttl);
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (talker == null) return;
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText { m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl, m_topic = topic ?? "", m_text = text ?? "", m_large = large });
        string loc = Localization.instance.Localize(text ?? "");
        topic = Localization.instance.Localize(topic ?? "");
        System.Console.WriteLine((talker.GetComponent<Raven>() != null ? "[raven] " : "[chat] ") + (topic.Length > 0 ? topic + ": " : "") + loc);
    }

    public bool IsDialogVisible(GameObject talker)
    {
        NpcText t = FindNpcText(talker);
        return t != null && t.m_timeout < t.m_ttl;
    }

    public void ClearNpcText(GameObject talker)
    {
        NpcText t = FindNpcText(talker);
        if (t != null) m_npcTexts.Remove(t);
    }

    NpcText FindNpcText(GameObject go)
    {
        foreach (NpcText t in m_npcTexts) if (t.m_go == go) return t;
        return null;
    }
}
