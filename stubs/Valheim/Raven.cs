// Stand-in for Valheim's tutorial raven (Hugin/Munin; no engine here): holds the raven texts, lands by the player with the best one and prints it when it talks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Raven : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RavenText
    {
        public bool m_munin, m_static, m_isTutorial = true;
        public int m_priority;
        public string m_key = "", m_topic = "", m_label = "", m_text = "";
        public GuidePoint m_guidePoint;
    }

    public static bool m_tutorialsEnabled = true;
    private static readonly List<RavenText> m_tempTexts = new List<RavenText>();
    private static readonly List<RavenText> m_staticTexts = new List<RavenText>();

    public GameObject m_visual, m_exclamation;
    public string m_name = "Hugin";
    public bool m_isMunin, m_autoTalk = true;
    public float m_spawnDistance = 15f, m_despawnDistance = 20f, m_autoTalkDistance = 3f, m_textOffset = 1.5f, m_dialogVisibleTime = 10f, m_randomTextInterval = 30f;
    public List<string> m_randomTexts = new List<string>(), m_randomTextsImportant = new List<string>();
    public EffectList m_idleEffect = new EffectList(), m_despawnEffect = new EffectList();

    private RavenText m_currentText;
    private GameObject m_groundObject;
    private Animator m_animator;
    private bool m_hasTalked, m_flying;
    private float m_randomTextTimer, m_timeSinceTeleport = 9999f, m_talkedAt;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        if (m_visual != null) m_visual.SetActive(false);
    }
    private void OnDestroy() { }

    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (m_tempTexts.Exists(t => t.m_key == key)) return;
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_munin = munin, m_isTutorial = false });
    }
    public static void RegisterStaticText(RavenText text) { if (!m_staticTexts.Contains(text)) m_staticTexts.Add(text); }
    public static void UnregisterStaticText(RavenText text) { m_staticTexts.Remove(text); }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_timeSinceTeleport += dt;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (!IsSpawned())
        {
            RavenText best = GetBestText();
            if (best != null) Spawn(best, false);
            return;
        }
        if (m_flying) { if (m_timeSinceTeleport > 1f) m_flying = false; return; }
        float dist = Vector3.Distance(p.transform.position, transform.position);
        if (!m_hasTalked)
        {
            if (m_autoTalk && !m_flying && dist < m_autoTalkDistance) Talk();
            else if (dist > m_despawnDistance) FlyAway(true);
            return;
        }
        m_randomTextTimer += dt;
        List<string> pool = m_randomTextsImportant.Count > 0 ? m_randomTextsImportant : m_randomTexts;
        if (m_randomTextTimer > m_randomTextInterval && pool.Count > 0)
        {
            m_randomTextTimer = 0f;
            Say(pool[UnityEngine.Random.Range(0, pool.Count)], "");
        }
        if (Time.time - m_talkedAt > m_dialogVisibleTime || dist > m_despawnDistance) FlyAway(false);
    }

    private RavenText GetBestText()
    {
        Player p = Player.m_localPlayer;
        RavenText best = null;
        foreach (RavenText t in m_staticTexts)
            if (Wanted(t, p) && t.m_guidePoint != null && Vector3.Distance(t.m_guidePoint.transform.position, p.transform.position) < m_spawnDistance && (best == null || t.m_priority > best.m_priority)) best = t;
        foreach (RavenText t in m_tempTexts)
            if (Wanted(t, p) && (best == null || t.m_priority > best.m_priority)) best = t;
        return best;
    }
    private bool Wanted(RavenText t, Player p) { return t.m_munin == m_isMunin && (m_tutorialsEnabled || !t.m_isTutorial) && (p == null || !p.HaveSeenTutorial(t.m_key)); }

    private void Spawn(RavenText text, bool forceTeleport)
    {
        Player p = Player.m_localPlayer;
        m_currentText = text;
        m_hasTalked = false;
        m_randomTextTimer = 0f;
        m_timeSinceTeleport = 0f;
        m_flying = !forceTeleport && !(text.m_static && IsUnderRoof());
        m_groundObject = null;
        if (text.m_static && text.m_guidePoint != null) transform.position = text.m_guidePoint.transform.position;
        else if (p != null) transform.position = p.transform.position + p.transform.forward * 2f + (m_isMunin ? -p.transform.right : p.transform.right);
        if (m_visual != null) m_visual.SetActive(true);
    }
    private bool IsSpawned() { return m_currentText != null; }
    private bool IsFlying() { return m_flying; }
    /// <summary>
    /// Always false in this stub, so a static text spawns the raven flying unless forceTeleport is
    /// set; the game's Raven checks for a roof above it with a raycast.
    /// </summary>
    private bool IsUnderRoof() { return false; }
    public bool IsAway() { return !IsSpawned(); }

    private void Talk()
    {
        if (m_currentText == null) return;
        m_hasTalked = true;
        m_talkedAt = Time.time;
        Say(m_currentText.m_topic, m_currentText.m_text);
        Player p = Player.m_localPlayer;
        if (p != null && !string.IsNullOrEmpty(m_currentText.m_label)) p.AddKnownText(m_currentText.m_label, m_currentText.m_text);
    }
    private void Say(string topic, string text) { if (Chat.instance != null) Chat.instance.SetNpcText(gameObject, Vector3.up * m_textOffset, 20f, m_dialogVisibleTime, topic, text, true); }

    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return IsSpawned() ? m_name + "\n[E] $raven_interact" : ""; }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !IsSpawned()) return false;
        Talk();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    private void FlyAway(bool forceTeleport = false)
    {
        if (m_currentText == null) return;
        Player p = Player.m_localPlayer;
        if (m_hasTalked)
        {
            if (p != null) p.SetSeenTutorial(m_currentText.m_key);
            m_tempTexts.Remove(m_currentText);
        }
        if (forceTeleport) m_despawnEffect.Create(transform.position, transform.rotation);
        m_currentText = null;
        m_hasTalked = false;
        m_flying = false;
        m_timeSinceTeleport = 0f;
        if (m_visual != null) m_visual.SetActive(false);
    }
}
