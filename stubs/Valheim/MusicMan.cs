// Stand-in for Valheim's MusicMan (no sound here): the named music tracks and which one is current.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public bool m_loop = true;
    }

    public static MusicMan instance;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public string m_triggeredMusic = "";
    NamedMusic m_currentMusic;
    AudioSource m_musicSource;

    void Awake() { instance = this; m_musicSource = gameObject.AddComponent<AudioSource>(); }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { UpdateCurrentMusic(Time.deltaTime); }

    /// <summary>
    /// Only the chosen entry changes; no clip is ever played on m_musicSource, while the game fades
    /// the track in and plays it.
    /// </summary>
    void UpdateCurrentMusic(float dt)
    {
        if (m_triggeredMusic.Length == 0) return;
        m_currentMusic = m_music.Find(m => m.m_name == m_triggeredMusic) ?? m_currentMusic;
        m_triggeredMusic = "";
    }

    public void TriggerMusic(string name) { m_triggeredMusic = name ?? ""; }
}
