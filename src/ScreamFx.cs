/*
 * Plays raven caws and Munin's scream for players, both where they start and on other clients.
 * Every caw goes through CawAt, which shapes pitch and volume from an optional voice code, and
 * then through One, which finds a sound once, spawns it at chest height and shapes each
 * AudioSource. CawAll plays the caw here, then sends a routed RPC so other clients play it at the
 * same player when he is within hearing range. The scream is broadcast through RavenFx and layers
 * a voiced caw, a stretched gate sound, a crow cry, a shoulder moment, Munin's despawn effect and
 * a camera shake. _sound, _soundList and _searched are static state set by the first sound search
 * and shared by all later caws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UEObject = UnityEngine.Object;

namespace WeldaVex
{
    internal static class ScreamFx
    {
        internal const string RpcFx = "RavenWatch_ScreamFx";
        internal const string RpcCaw = "RavenWatch_CawAll";

        /// <summary>
        /// Only a local player closer than this to the screamer feels the shake, and the same value
        /// is passed as the shake's range.
        /// </summary>
        private const float ShakeRange = 20f;

        // Munin's scream is layered. A metal gate closing plays stretched. A crow's idle cry plays at its own speed.
        internal static float GateStretch = 2f;
        internal static float CrowSpeed = 0.9f;
        internal const string GateSound = "sfx_metalgate_close";
        internal const string CrowSound = "sfx_crow_idle";

        private static GameObject _sound; // a raven-like sound prefab, when the game has one
        private static EffectList _soundList; // or the drake hatchling's alert as a fallback
        /// <summary>
        /// Set before the search starts, so a search that finds nothing is not run again. Later
        /// caws then play nothing.
        /// </summary>
        private static bool _searched;

        internal static void Register()
        {
            // The scream's RPC goes through RavenFx. The caw RPC is registered here directly, and
            // OnCaw reads its package.
            RavenFx.Register(RpcFx, Spawn);
            ZRoutedRpc.instance.Register<ZPackage>(RpcCaw, OnCaw);
        }

        // A caw of p's raven that every player near hears too, in that raven's voice.
        internal static void CawAll(Player p, bool munin, float pitch, float volume = 1f)
        {
            if (p == null) return;
            // The caw plays here at once. The RPC copy is skipped by this sender in OnCaw, so it
            // is never heard twice.
            Caw(p, munin, pitch, volume);
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            // OnCaw reads these four values back in the same order. Both methods must change
            // together.
            pkg.Write(p.GetZDOID()); pkg.Write(munin); pkg.Write(pitch); pkg.Write(volume);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcCaw, pkg);
        }

        private static void OnCaw(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID(); bool munin = pkg.ReadBool(); float pitch = pkg.ReadSingle(), volume = pkg.ReadSingle();
            // Our own caw already played here; others play at the player they came from, when he is near.
            if (sender == ZDOMan.GetSessionID() || Player.m_localPlayer == null) return;
            // The sender is matched by ZDOID. Caws from players beyond RavenFx.HearRange of the
            // local player stay silent.
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && o.GetZDOID() == id && Vector3.Distance(o.transform.position, Player.m_localPlayer.transform.position) <= RavenFx.HearRange)
                    Caw(o, munin, pitch, volume);
        }

        internal static void Play(Player p)
        {
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        // Looks once for the cry. The first choice is an sfx_ prefab named for a raven, crow or bird.
        // Failing that, it uses Munin's idle effect, and then the hatchling's alert.
        private static void FindSound(Raven munin)
        {
            if (_searched) return;
            _searched = true;
            List<string> candidates = new List<string>();
            if (ZNetScene.instance != null)
            {
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    if (p == null) continue;
                    string lower = p.name.ToLowerInvariant();
                    if (!lower.StartsWith("sfx_")) continue;
                    // Only prefab names starting with sfx_ that have an AudioSource somewhere in
                    // them become candidates.
                    if (p.GetComponent<ZNetView>() != null) continue; // creatures and loot
                    if (p.GetComponentInChildren<AudioSource>(true) == null) continue;
                    if (lower.Contains("raven") || lower.Contains("crow") || lower.Contains("bird")) candidates.Add(p.name);
                }
            }
            // The fallbacks go in this order: a candidate named for a raven, an audible prefab
            // from Munin's idle effect, any crow or bird candidate, and then the hatchling's alert
            // list.
            foreach (string c in candidates)
                if (c.ToLowerInvariant().Contains("raven")) { _sound = ZNetScene.instance.GetPrefab(c); break; }
            if (_sound == null && munin != null && munin.m_idleEffect != null && munin.m_idleEffect.m_effectPrefabs != null)
                foreach (EffectList.EffectData fx in munin.m_idleEffect.m_effectPrefabs)
                    if (fx != null && fx.m_prefab != null && fx.m_prefab.GetComponentInChildren<AudioSource>(true) != null)
                    { _sound = fx.m_prefab; break; }
            if (_sound == null && candidates.Count > 0) _sound = ZNetScene.instance.GetPrefab(candidates[0]);
            if (_sound == null && ZNetScene.instance != null)
            {
                GameObject drake = ZNetScene.instance.GetPrefab("Hatchling");
                BaseAI ai = drake != null ? drake.GetComponent<BaseAI>() : null;
                if (ai != null && ai.m_alertedEffects != null && ai.m_alertedEffects.m_effectPrefabs != null && ai.m_alertedEffects.m_effectPrefabs.Length > 0)
                    _soundList = ai.m_alertedEffects;
            }
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Munin's scream sound: "
                    + (_sound != null ? _sound.name : (_soundList != null ? "drake hatchling alert" : "none found"))
                    + ". Raven-like sounds in the game: " + (candidates.Count > 0 ? string.Join(", ", candidates.ToArray()) : "none"));
        }

        internal static void Caw(Player p, float pitch, float volume)
        {
            // A voice code of -1 plays a single caw, and no voice shapes it.
            CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, pitch, volume, false, -1);
        }

        internal static void Caw(Player p, bool munin, float pitch, float volume)
        {
            CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, pitch, volume, false, Voice.CodeOn(p, munin));
        }

        // voiceOnly keeps the sound and hides the effect's particles.
        internal static void CawAt(Transform on, Vector3 chest, float pitch, float volume = 1f, bool voiceOnly = false)
        {
            CawAt(on, chest, pitch, volume, voiceOnly, -1);
        }

        // With a voice code, the voice's pitch, volume and manner shape the caw.
        // The caw repeats Count times, Gap seconds apart.
        internal static void CawAt(Transform on, Vector3 chest, float pitch, float volume, bool voiceOnly, int voice)
        {
            if (on == null) return;
            // With no voice, a default Sound is passed with voiced false.
            if (voice < 0) { One(on, chest, pitch, volume, voiceOnly, default(Voice.Sound), false); return; }
            Voice.Sound s = Voice.Decode(voice);
            // Manner 2 lowers the pitch by 5 percent. For example, a pitch of 1 with voice pitch
            // 1.2 gives 1.14.
            pitch *= s.Pitch * (s.Manner == 2 ? 0.95f : 1f);
            volume *= s.Volume * Voice.Gain(s);
            One(on, chest, pitch, volume, voiceOnly, s, true);
            // The chest is stored as an offset from the transform, so the repeats follow a moving
            // player. Without Plugin.Instance, only the first caw plays.
            if (s.Count > 1 && Plugin.Instance != null) Plugin.Instance.StartCoroutine(Again(on, chest - on.position, pitch, volume, s));
        }

        private static System.Collections.IEnumerator Again(Transform on, Vector3 offset, float pitch, float volume, Voice.Sound s)
        {
            for (int i = 1; i < s.Count; i++)
            {
                yield return new WaitForSeconds(s.Gap);
                if (on == null) break;
                // Each repeat drops 4 percent in pitch and 12 percent in volume per step. At pitch
                // 1 and volume 1, repeat 1 plays at 0.96 and 0.88, and repeat 2 at 0.92 and 0.76.
                // Repeats never show particles.
                One(on, on.position + offset, pitch * (1f - 0.04f * i), volume * (1f - 0.12f * i), true, s, true);
            }
        }

        private static void One(Transform on, Vector3 chest, float pitch, float volume, bool voiceOnly, Voice.Sound s, bool voiced)
        {
            // The Munin template is passed in so the search can fall back to its idle effect.
            if (!_searched) FindSound(Shoulder.Template(true));
            GameObject[] list = null;
            if (_sound != null)
            {
                GameObject fx = UEObject.Instantiate(_sound, chest, on.rotation, on);
                // A spawned sound without its own TimedDestruction is removed after four seconds,
                // so it does not pile up under the player.
                if (fx.GetComponent<TimedDestruction>() == null) UEObject.Destroy(fx, 4f);
                if (voiceOnly)
                    foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // The particles are cleared and their renderers are turned off, so only
                        // the audio remains.
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                        if (pr != null) pr.enabled = false;
                    }
                list = new GameObject[] { fx };
            }
            else if (_soundList != null) list = _soundList.Create(chest, on.rotation, on, 1f);
            if (list == null) return;
            // Both the single prefab and the fallback list go through the same Voice.Shape step,
            // whatever their source.
            foreach (GameObject fx in list)
                if (fx != null)
                    foreach (AudioSource a in fx.GetComponentsInChildren<AudioSource>(true))
                        Voice.Shape(a, pitch, volume, s, voiced);
        }

        private static void Spawn(Player p)
        {
            try
            {
                Raven munin = Shoulder.Template(true);
                // Without a Munin template, nothing of the scream plays.
                if (munin == null) return;
                Vector3 chest = p.transform.position + Vector3.up * 1.4f;
                // Munin's own voice plays at 0.75 pitch as the scream's base layer.
                Caw(p, true, 0.75f, 1f);
                RavenFx.PlayStretched(GateSound, chest, GateStretch);
                // The crow cry gets the reciprocal of CrowSpeed, with the speed floored at 0.1. A
                // speed of 0.9 gives about 1.11.
                SoundBack.PlayNamed(CrowSound, p.transform, 0f, 1f / Mathf.Max(0.1f, CrowSpeed), 0f);
                ShoulderLife.Moment(p, true, "scream", ShoulderLife.ScreamSeconds);
                // The despawn effect is spawned unparented at three times its scale.
                if (munin.m_despawnEffect != null) munin.m_despawnEffect.Create(chest, p.transform.rotation, null, 3f);
                Player lp = Player.m_localPlayer;
                if (lp != null && GameCamera.instance != null && Vector3.Distance(lp.transform.position, p.transform.position) < ShakeRange)
                    GameCamera.instance.AddShake(p.transform.position, ShakeRange, 1.5f, false);
            }
            catch (Exception e)
            {
                // A failing layer is logged and ends the scream. The layers after it do not play.
                if (Plugin.Instance != null) Plugin.Instance.Log("Scream effect failed: " + e.Message);
            }
        }
    }
}
