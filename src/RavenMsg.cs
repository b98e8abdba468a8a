using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // Raven messages shown in the centre of the screen. For the local player the
    // text is held fully visible for a while longer than a standard message, and
    // then fades out.
    internal static class RavenMsg
    {
        internal static void Center(Character who, string text, int extra = 1)
        {
            if (who == null || string.IsNullOrEmpty(text)) return;
            text = Grammar.Fix(text, who as Player);
            who.Message(MessageHud.MessageType.Center, text);
            // Only the local player's own screen is held; any other call drops a pending hold so
            // it cannot keep foreign text visible.
            if (who != Player.m_localPlayer || extra <= 0)
            {
                _text = null;
                return;
            }
            _text = text;
            // With a 4 s pop and 2 s fade, extra 1 holds until 6 s from now, then fades over 2 s,
            // ending at 8 s.
            _holdUntil = Time.unscaledTime + PopSeconds * (extra + 1) - FadeSeconds;
        }

        // Keeps the centre text visible until the hold time, then fades it.
        internal static void Tick()
        {
            if (_text == null || MessageHud.instance == null) return;
            TMP_Text t = CenterText == null ? null : CenterText.GetValue(MessageHud.instance) as TMP_Text;
            if (t == null) { _text = null; return; }
            // Stop once the centre text shows something else; it may be the
            // localized form of ours.
            if (t.text != _text)
            {
                if (Localization.instance == null || t.text != Localization.instance.Localize(_text)) { _text = null; return; }
            }
            // A zero-length fade to full alpha each frame cancels the hud's own fade while
            // holding.
            if (Time.unscaledTime < _holdUntil) t.CrossFadeAlpha(1f, 0f, true);
            else
            {
                t.CrossFadeAlpha(0f, FadeSeconds, true);
                // Fading is started once; clearing the text stops further ticks from touching the
                // hud.
                _text = null;
            }
        }

        private static readonly FieldInfo CenterText =
            AccessTools.Field(typeof(MessageHud), "m_messageCenterText");
        // A standard pop is four seconds, of which two fade.
        private const float PopSeconds = 4f;
        private const float FadeSeconds = 2f;
        private static string _text;
        private static float _holdUntil;
    }
}
