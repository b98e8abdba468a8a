using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// NPCs shown on the map as local pins made with Minimap.AddPin, one per
    /// living NPC, with a separate icon for guards. Pins are placed and moved
    /// twice a second, not every frame.
    /// </summary>
    internal static class NpcMap
    {
        private static readonly Dictionary<NpcActor, Minimap.PinData> Pins = new Dictionary<NpcActor, Minimap.PinData>();
        private static readonly Dictionary<NpcActor, bool> PinGuard = new Dictionary<NpcActor, bool>();
        private static readonly Dictionary<string, Minimap.PinData> Rescues = new Dictionary<string, Minimap.PinData>();
        private const float Every = 0.5f;
        private static Minimap _map;
        private static float _next;
        private static Sprite _icon;
        private static float _nextRescue;
        private static Sprite _rescueIcon;
        private static Sprite _guardIcon;
        internal static void Tick()
        {
            // Returning early when there is no Minimap leaves _next alone, so the pass runs on the
            // first tick after a map exists.
            if (Time.time < _next
                || Minimap.instance == null) return;
            _next = Time.time + Every;
            // A new Minimap instance owns none of the old pins, so all three tables are dropped
            // rather than removed from the new map.
            if (_map != Minimap.instance)
            {
                Pins.Clear();
                PinGuard.Clear();
                Rescues.Clear();
                _map = Minimap.instance;
            }
            if (Time.time >= _nextRescue) // a slow pass, not every half second
            {
                _nextRescue = Time.time + 2f;
                RescuePins();
            }
            foreach (var npc in NpcActor.Live)
                if (npc != null && npc.Mind != null
                    && (npc.Def == null || npc.Def.Echo <= 0f))
                {
                    // an echo wears its keeper's story, which would name
                    // a companion on someone else's map: not its pin.
                    bool guard = Guard.Is(npc);
                    // A pin made for a guard keeps its icon after the NPC stops being a guard, so
                    // a change of role, or no recorded role, means a new pin.
                    if (Pins.TryGetValue(npc, out var pin) && pin != null
                        && (!PinGuard.TryGetValue(npc, out bool was) || was != guard))
                    {
                        _map.RemovePin(pin); // the icon is only set when a pin is made
                        pin = null;
                    }
                    if (pin == null)
                    {
                        pin = _map.AddPin(npc.transform.position,
                            Minimap.PinType.None, npc.Name, false, false);
                        PinGuard[npc] = guard;
                        Sprite s = guard ? GuardIcon() : Icon();
                        if (s != null) pin.m_icon = s;
                        Pins[npc] = pin;
                    }
                    pin.m_pos = npc.transform.position;
                }
        }
        internal static void Forget(NpcActor a)
        {
            // Pins and PinGuard are only cleared together, so an NPC with no pin is left as it is.
            if (a == null || !Pins.TryGetValue(a, out var p)) return;
            Pins.Remove(a);
            PinGuard.Remove(a);
            // A pin from an older map is not removed from the current one; only the table entries
            // go.
            if (p != null && Minimap.instance != null
                && _map == Minimap.instance) Minimap.instance.RemovePin(p);
        }
        /// <summary>
        /// The living in trouble (NpcRescue), and the lost thing an NPC asked
        /// for back: a pin on the map for each, and a glow on the thing.
        /// </summary>
        private static void RescuePins()
        {
            long now = (long)NpcRescue.Now;
            // who is in trouble, and where their lost things lie
            var want = new Dictionary<string, KeyValuePair<Vector3, string>>();
            foreach (var kv in NpcRescue.All())
            {
                var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(kv.Npc) : null;
                // The later of the two end times counts, whether it is the rescue record or the
                // value stored on the ZDO, so either one can keep the plea open.
                if (Math.Max(kv.Until, z != null ? z.GetLong(NpcRescue.KUntil, 0L) : 0L) < now)
                    continue;
                if (z != null && z.GetInt(NpcRescue.KStage, 0) >= 3)
                    continue; // the third plea was the last knock: no longer in trouble
                // Keys come from NpcKit.Ref, and the lost thing adds "/item", so one NPC can hold
                // two rescue pins that come and go on their own.
                want[NpcKit.Ref(kv.Npc)] = new KeyValuePair<Vector3, string>(kv.At,
                    Lang.T("Людина в біді") + ": " + NpcRescue.KindWord(kv.Kind));
                // the thing, if its owner is here and it is still lost
                foreach (var o in NpcActor.Live)
                    if (o != null && o.Zdo != null && o.Zdo.m_uid == kv.Npc)
                    {
                        var pos = o.Zdo.GetVec3(NpcRescue.KItem, Vector3.zero);
                        // A zero vector stands for no stored item position, so a thing lying
                        // exactly at the origin gets no pin.
                        if (pos != Vector3.zero && NpcLevers.Flag(o, "lost"))
                        {
                            want[NpcKit.Ref(kv.Npc) + "/item"] = new KeyValuePair<Vector3, string>(pos,
                                o.Form(Lang.F("Річ, яку загубив|загубила {0}", o.Name)));
                            // Glow runs every slow pass while the thing stays lost, but the named
                            // child it adds keeps it to one light per item.
                            Glow(pos, kv.Npc);
                        }
                    }
            }
            // Pins that already exist are only moved; their label is not refreshed, so a changed
            // kind word or name shows only on a new pin.
            foreach (var kv in want)
            {
                if (Rescues.TryGetValue(kv.Key, out var pin) && pin != null)
                {
                    pin.m_pos = kv.Value.Key;
                    continue;
                }
                pin = _map.AddPin(kv.Value.Key, Minimap.PinType.None, kv.Value.Value, false, false);
                Sprite s = RescueIcon();
                if (s != null) pin.m_icon = s;
                Rescues[kv.Key] = pin;
            }
            // Rescues.Keys is copied first because entries are removed while the loop runs.
            foreach (string key in new List<string>(Rescues.Keys))
            {
                if (want.ContainsKey(key)) continue;
                var pin = Rescues[key];
                Rescues.Remove(key);
                if (pin != null) _map.RemovePin(pin);
            }
        }
        /// <summary>
        /// A warm point light on the lost thing near the given spot whose owner
        /// matches, added once.
        /// </summary>
        private static void Glow(Vector3 at, ZDOID owner)
        {
            ItemDrop best = null;
            // Only the first match within 8 units is taken, so two lost things with the same owner
            // close together get only one light.
            foreach (var c in Physics.OverlapSphere(at, 8f, LayerMask.GetMask("item")))
            {
                var item = c != null ? c.GetComponentInParent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_customData != null
                    && item.m_itemData.m_customData.TryGetValue("RavenWatch_lostOf", out var o)
                    && NpcKit.Resolve(o) == owner)
                { best = item; break; }
            }
            if (best == null || best.transform.Find("RavenWatch_lostGlow") != null) return;
            var go = new GameObject("RavenWatch_lostGlow");
            go.transform.SetParent(best.transform, false);
            go.transform.localPosition = Vector3.up * 0.6f;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.78f, 0.35f);
            light.range = 6f;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;
        }
        private static Sprite RescueIcon()
        {
            if (_rescueIcon != null) return _rescueIcon;
            var T = OrdersMenu.Pic("n-rescue");
            // A texture 2 pixels wide or less is treated as a placeholder. Null is returned,
            // nothing is cached, and the icon is looked up again on the next call.
            if (T == null || T.width <= 2) return null; // a placeholder texture
            _rescueIcon = Sprite.Create(T, new Rect(0, 0, T.width, T.height), new Vector2(0.5f, 0.5f));
            return _rescueIcon;
        }
        private static Sprite GuardIcon()
        {
            if (_guardIcon != null) return _guardIcon;
            var T = OrdersMenu.Pic("n-pin-guard");
            // The ordinary pin is given back without being cached as _guardIcon, so a real guard
            // texture can still be used once it is present.
            if (T == null || T.width <= 2) return Icon(); // placeholder: the ordinary pin
            _guardIcon = Sprite.Create(T, new Rect(0, 0, T.width, T.height),
                new Vector2(0.5f, 0.5f));
            return _guardIcon;
        }
        private static Sprite Icon()
        {
            if (_icon != null) return _icon;
            var T = OrdersMenu.Pic("n-pin");
            if (T == null || T.width <= 2) return null; // a placeholder texture
            _icon = Sprite.Create(T, new Rect(0, 0, T.width, T.height),
                new Vector2(0.5f, 0.5f));
            return _icon;
        }
    }
}
