// Stand-in only (no Unity engine here): the frame loop that the host start drives; runs MonoBehaviour messages, coroutines, OnGUI, keys, delayed destroys.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public static class HostLoop
    {
        public static readonly List<string> GuiTexts = new List<string>();
        static readonly HashSet<KeyCode> s_pressQ = new HashSet<KeyCode>(), s_holdQ = new HashSet<KeyCode>(), s_releaseQ = new HashSet<KeyCode>(), s_tapped = new HashSet<KeyCode>();
        // A click of the host's: the text it is meant for, and which control of that text (0: the first that can be clicked; n: the n-th drawn).
        sealed class ClickAt { public string Text; public int Nth, Seen; public bool Disabled; }
        static readonly List<ClickAt> s_clicks = new List<ClickAt>();
        static string s_typed;
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();

        public static void Press(KeyCode key) => s_pressQ.Add(key);
        public static void Hold(KeyCode key) => s_holdQ.Add(key);
        public static void Release(KeyCode key) => s_releaseQ.Add(key);
        public static void Click(string text, int nth = 0) => s_clicks.Add(new ClickAt { Text = text.Trim(), Nth = nth });
        // Typing on the keyboard: into the IMGUI text field that has the focus (false: none has it).
        public static bool TypeIntoGui(string text) { if (!GUI.FieldFocused) return false; s_typed += text; return true; }
        internal static string TakeTyped() { var t = s_typed; s_typed = null; return t; }
        // A control drawn that reads one of these texts takes the click meant for it, if it can be clicked (a disabled one is noted).
        internal static bool TakeClick(bool enabled, params string[] texts)
        {
            var c = s_clicks.FirstOrDefault(q => texts.Any(t => t != null && t.Trim() == q.Text));
            if (c == null || c.Nth > 0 && ++c.Seen != c.Nth) return false;
            if (!enabled) { c.Disabled = true; return false; }
            s_clicks.Remove(c); return true;
        }
        internal static void QueueDestroy(Object obj, float delay) => s_destroys.Add((obj, Time.time + Math.Max(0f, delay)));

        public static void Frame(float dt)
        {
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt * Time.timeScale; Time.time += Time.deltaTime; Time.frameCount++;
            Keys();
            var live = MonoBehaviour.x_live.ToArray();
            foreach (var b in live) if (!b.x_started && Runs(b)) { b.x_started = true; b.HostCall("Start"); }
            int steps = 0;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time && steps++ < 16)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                foreach (var b in live) if (b.x_started && Runs(b)) b.HostCall("FixedUpdate");
            }
            if (Time.fixedTime + Time.fixedDeltaTime <= Time.time) Time.fixedTime = Time.time;
            foreach (var b in live) if (b.x_started && Runs(b)) b.HostCall("Update");
            foreach (var b in live) if (!b.x_destroyed) { b.HostInvokes(); if (b.gameObject != null && b.gameObject.activeInHierarchy) b.HostCoroutines(); }
            foreach (var b in live) if (b.x_started && Runs(b)) b.HostCall("LateUpdate");
            // A left press and release this frame reach OnGUI as their own events before the repaint, all at the mouse (GUI y runs down);
            // each event comes after its own layout pass.
            foreach (var type in new[] { EventType.MouseDown, EventType.MouseUp, EventType.Repaint })
            {
                if (type != EventType.Repaint && !(type == EventType.MouseDown ? Input.s_down : Input.s_up).Contains(KeyCode.Mouse0)) continue;
                foreach (var pass in new[] { EventType.Layout, type })
                {
                    GuiTexts.Clear();
                    foreach (var c in s_clicks) c.Seen = 0;   // each pass draws the controls anew
                    Event.current = new Event { type = pass, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
                    foreach (var b in live) if (b.x_started && Runs(b) && b.HostHas("OnGUI")) { GUI.Reset(); b.HostCall("OnGUI"); }
                }
            }
            Event.current = null;
            UiClicks();
            EndOfFrame();
        }
        static bool Runs(MonoBehaviour b) => !b.x_destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;
        static void Keys()
        {
            Input.s_down.Clear(); Input.s_up.Clear();
            foreach (var k in s_tapped) if (!s_holdQ.Contains(k)) { Input.s_up.Add(k); Input.s_held.Remove(k); }
            s_tapped.Clear();
            foreach (var k in s_releaseQ) if (Input.s_held.Remove(k)) Input.s_up.Add(k);
            foreach (var k in s_pressQ) { Input.s_down.Add(k); Input.s_held.Add(k); s_tapped.Add(k); }
            foreach (var k in s_holdQ) { if (Input.s_held.Add(k)) Input.s_down.Add(k); s_tapped.Remove(k); }
            s_pressQ.Clear(); s_holdQ.Clear(); s_releaseQ.Clear();
        }
        // A click that no IMGUI button took goes to the shown uGUI element whose label reads that text (the n-th made, if asked, else the last);
        // one that nothing shown now takes is told and dropped.
        static void UiClicks()
        {
            foreach (var c in s_clicks.ToArray())
            {
                var labels = GameObject.x_all.Where(go => !go.x_destroyed && go.activeInHierarchy).SelectMany(go => go.GetComponents<UI.Graphic>())
                    .Where(g => UI.UiLog.Plain((g as UI.Text)?.text ?? (g as TMPro.TMP_Text)?.text) == c.Text && g.GetComponentInParent<EventSystems.IPointerClickHandler>() != null).ToList();
                // No label reads it: a shown element of that name (an icon-only button) is clicked, as a player clicks the icon.
                var hits = labels.Count > 0 ? labels.Select(g => g.GetComponentInParent<EventSystems.IPointerClickHandler>()).ToList() : GameObject.x_all.Where(go => !go.x_destroyed && go.activeInHierarchy && go.name == c.Text)
                    .Select(go => go.GetComponentInChildren<EventSystems.IPointerClickHandler>()).Where(h => h != null).ToList();
                var hit = c.Nth > 0 ? hits.ElementAtOrDefault(c.Nth - 1) : hits.LastOrDefault();
                s_clicks.Remove(c);
                if (hit == null) { System.Console.WriteLine("[host] nothing to click: " + (c.Nth > 0 ? "#" + c.Nth + " " : "") + "«" + c.Text + "»" + (c.Disabled ? " is disabled" : " is not shown")); continue; }
                hit.OnPointerClick(new EventSystems.PointerEventData(null) { button = EventSystems.PointerEventData.InputButton.Left });
            }
        }
        static void EndOfFrame()
        {
            var due = s_destroys.Where(d => d.at <= Time.time).ToList();
            s_destroys.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) if (d.obj) d.obj.HostDestroy();
        }
    }
}
