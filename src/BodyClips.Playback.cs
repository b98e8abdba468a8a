using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Parsed bodypose policies.
    internal static partial class BodyClips
    {
        // Current world time.
        internal static double Now
        {
            get
            {
                return WorldTime.Now;
            }
        }

        // Returns true for any ranged listener.
        internal static bool Ranged(ItemDrop.ItemData.SharedData s)
        {
            if (s == null) return false;
            Skills.SkillType t = s.m_skillType;
            return t == Skills.SkillType.BloodMagic
                || t == Skills.SkillType.ElementalMagic
                || t == Skills.SkillType.Bows
                || t == Skills.SkillType.Crossbows;
        }

        // Play answer gesture clip.
        internal static bool Gesture(Player p, bool munin, string clip)
        {
            return Gestures.Play(p, munin, clip, Gestures.Pri.Answer, true, false);
        }

        // Play reply on chosen merge group.
        internal static bool Gesture(Player p, bool munin, string clip, Gestures.Pri pri)
        {
            return Gestures.Play(p, munin, clip, pri, true, false);
        }

        // Listen plays on slot 3.
        internal static void Listen(Player p, bool munin)
        {
            if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            if (!RavenSkills.Animations || OdinWings.Flying() || p.InAttack()) return;
            // Throttled by the _listenAt cooldown and a random roll; a roll above ListenChance
            // skips this call without resetting the cooldown.
            if (Time.time < _listenAt || UnityEngine.Random.value > ListenChance) return;

            GameObject live = Shoulder.ModelOf(p, munin);
            if (live == null || AnimDirector.Of(live) != RavenAct.Sit) return;
            BodyAnimator body = BodyAnimator.For(p);
            // Slots 2 and 3 are both checked so the listen pose never overrides a clip already
            // running on either.
            if (body == null || body.Playing(2) || body.Playing(3)) return;

            // The cooldown is set only after every check passes, so a refused attempt lets the
            // next call try again at once.
            _listenAt = Time.time + ListenEvery;
            // The dot product with the player's right vector picks the side: a model exactly abeam
            // or anywhere to the right gives listen_r, otherwise listen_l.
            bool right = Vector3.Dot(live.transform.position - ((Component)p).transform.position,
                ((Component)p).transform.right) >= 0;
            Play(p, 3, right ? "listen_r" : "listen_l", 0.3f,
                UnityEngine.Random.Range(0.9f, 1.1f));
        }

        // Play a clip on the local body animator.
        internal static void Play(Humanoid body, int slot, string clip, float fade, float speed = 1f)
        {
            BodyAnimator a = BodyAnimator.For(body);
            if (a == null || Find(clip) == null) return;
            a.Play(slot, clip, Now, speed, fade, BodyAnimator.Source.Code);
            if (body == Player.m_localPlayer)
                PAnimLog.Event(Lang.F("код: шар {0} грає «{1}»", slot, clip));
            Publish(body, a);
        }

        internal static void Stop(Humanoid body, int slot, float fade)
        {
            BodyAnimator a = BodyAnimator.Of(body);
            if (a == null)
            {
                // Clear own ZDO for peers.
                ZDO z = OwnZdo(body);
                // Writes only when the key is non-empty, which avoids a redundant ZDO change on
                // every stop of a body with no animator.
                if (z != null && z.GetString(NetKey, "").Length > 0)
                    z.Set(NetKey, "");
                return;
            }
            a.Stop(slot, fade, BodyAnimator.Source.Code);
            Publish(body, a);
        }

        // Write the state on the avatar or the own ZDO.
        private static void Publish(Humanoid body, BodyAnimator a)
        {
            Player p = body as Player;
            // Players publish through the avatar ZDO; other humanoids publish only when this peer
            // owns their ZDO, otherwise nothing is written.
            ZDO z = p != null ? NetFlag.Zdo(p, true) : OwnZdo(body);
            if (z != null) z.Set(NetKey, a.Code());
        }

        private static ZDO OwnZdo(Component c)
        {
            ZNetView zn = c != null ? c.GetComponent<ZNetView>() : null;
            return zn != null && zn.IsValid() && zn.IsOwner() ? zn.GetZDO() : null;
        }

        // Apply animation code to a body's animator.
        internal static void TakeFrom(Humanoid body, string code)
        {
            // An empty code uses Of rather than For, so clearing state never creates an animator
            // on a body that had none.
            BodyAnimator a = code.Length == 0 ? BodyAnimator.Of(body) : BodyAnimator.For(body);
            if (a != null) a.Take(code);
        }

        // Toggle a role tag on the character avatar ZDO.
        internal static void Tag(Player p, string tag, bool on)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null || String.IsNullOrEmpty(tag)) return;
            List<string> tags = new List<string>(z.GetString(TagKey, "")
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Nothing is written when the tag is already in the wanted state, which keeps the ZDO
            // from changing every call.
            if (on == tags.Contains(tag)) return;
            if (on) tags.Add(tag);
            else tags.Remove(tag);
            z.Set(TagKey, String.Join(",", tags.ToArray()));
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<string>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<string, string>(RpcClip, OnClip);
        }

        // Request a clip from the owning peer once.
        internal static void Ask(Component owner, string clip)
        {
            if (owner == null || ZRoutedRpc.instance == null
                || String.IsNullOrEmpty(clip) || !Asked.Add(clip)) return;
            ZNetView zn = owner.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(zn.GetZDO().GetOwner(), RpcAsk, clip);
        }

        private static void OnAsk(long sender, string clip)
        {
            PAnimClip c = Find(clip);
            if (c == null || ZRoutedRpc.instance == null) return;
            string text = Write(c);
            // Clips whose serialized text exceeds 60000 characters are not sent at all; the asker
            // gets no reply.
            if (text.Length > 60000) return; // Keep within limit.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcClip, clip, text);
        }

        private static void OnClip(long sender, string clip, string text)
        {
            // Replies for clips never asked for, or over the same size bound, are dropped, so
            // peers cannot push arbitrary clips.
            if (!Asked.Contains(clip) || text == null || text.Length > 60000) return;
            // A local clip wins over a network copy, even if it was loaded after the request.
            if (Find(clip) != null) return; // Already present locally.
            PAnimClip c = Parse(text, clip);
            if (c == null) return;
            // The name is forced to the requested key so the stored clip matches its lookup in
            // Clips.
            c.Name = clip;
            c.FromNet = true;
            Clips[clip] = c;
        }

        // Mirror the animation state of remote players onto their bodies.
        internal static void Tick()
        {
            // Runs at most every 0.2 seconds of game time.
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;
            CheckNeeds();
            Player me = Player.m_localPlayer;
            bool act = Rules.Count > 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                // Creating bodies happens before the local-player skip, so the local player also
                // gets an animator when rules exist.
                if (act) BodyAnimator.For(p); // Create body when rules exist.
                if (p == me) continue;        // Skip the local player.
                ZDO z = NetFlag.Zdo(p, false);
                string state = z != null ? z.GetString(NetKey, "") : "";
                string had;
                // Seen caches the last applied state per player, so an unchanged state is not
                // reapplied.
                if (Seen.TryGetValue(p, out had) && had == state) continue;
                Seen[p] = state;
                // Skip bodies that never animated.
                if (state.Length == 0 && BodyAnimator.Of(p) == null) continue;
                BodyAnimator body = BodyAnimator.For(p);
                if (body != null) body.Take(state);
            }
            // Destroyed players compare equal to null under Unity's overloaded operator; they are
            // pruned once the cache holds more than 64 entries.
            if (Seen.Count > 64)
            {
                List<Player> gone = new List<Player>();
                foreach (Player p in Seen.Keys)
                    if (p == null) gone.Add(p);
                foreach (Player p in gone) Seen.Remove(p);
            }
        }

        // Clear remote mirrors after a world change.
        internal static void Reset()
        {
            Seen.Clear();
            Asked.Clear();
        }

        // Recompute whether rules need tags and height.
        private static void CheckNeeds()
        {
            // AllNeedTag is true only when every enabled rule needs a tag; with no enabled rules
            // it stays true.
            bool tagged = true;
            foreach (PAnimRule r in Rules)
                if (r.On && !r.NeedsTag()) { tagged = false; break; }
            AllNeedTag = tagged;
            bool h = false;
            foreach (PAnimRule r in Rules)
                if (r.On && r.Uses("height")) { h = true; break; }
            // Height is also needed when any clip, including one fetched from the network, is
            // driven by height.
            if (!h) foreach (PAnimClip c in Clips.Values)
                    if (c.Drive == "height") { h = true; break; }
            NeedsHeight = h;
        }

        // World sound at a point.
        internal static void Sound(string name, Vector3 at, float volume)
        {
            Audio.Sound(name, at, new SoundAsk { Volume = volume, Wet = true });
        }
    }
}
