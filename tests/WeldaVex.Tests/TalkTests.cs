using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Raven visits, talk and language, and the raven behaviours forced from the console.
    [Collection("game")]
    public sealed class TalkTests
    {
        readonly Game _g;
        public TalkTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;
        static Raven GameRaven(bool munin) => Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).First(r => r.m_isMunin == munin && r.gameObject.scene.IsValid());

        // No raven text of ours left, and both game ravens gone again.
        void Calm()
        {
            Game.Run(() => Plugin.Instance.RemoveOurTexts());
            for (int i = 0; i < 40 && !(GameRaven(false).IsAway() && GameRaven(true).IsAway()); i++) _g.Type("/wait 1");
        }

        // Both shoulders empty, then (if asked) both ravens seated, trusted and settled.
        void Ravens(bool seat)
        {
            Game.Run(() =>
            {
                Game.NoRavens();
                Plugin.Instance.RemoveOurTexts();
            });
            _g.Type("raven ready", "/wait 1");
            if (seat)
                _g.Type("raven give hugin", "/use RavenWatch_Hugin", "raven give munin", "/use RavenWatch_Munin",
                    "raven trust hugin 5", "raven trust munin 5", "raven sat 100 hugin", "raven sat 100 munin", "/wait 15");
        }

        [Fact]
        public void Visit_FliesIn_ShowsItsCard_AndLeaves()
        {
            Calm();
            var o = _g.Type("raven visit hugin", "/wait 8");
            Assert.Contains("[console] Хугін (звичайний) летить до тебе.", o);
            Assert.Contains("[screen] text: <b><color=#6EC1FF>", o);
            Assert.False(GameRaven(false).IsAway());
            _g.Type("/wait 20");
            Assert.True(GameRaven(false).IsAway());
        }

        [Fact]
        public void Quick_AndDiary_SayTheirLines()
        {
            Ravens(false);
            Calm();
            var o = _g.Type("raven quick munin", "/wait 8");
            Assert.Contains("[console] Мунін (швидкий) летить до тебе.", o);
            Assert.Contains("[screen] text: <b><color=#FF6A55>Мунін", o);
            o = _g.Type("/wait 20", "raven diary");
            Assert.Contains("[console] Щоденник: ", o);
            Assert.Contains("Хугін сказав би: ", o);
        }

        [Fact]
        public void PlannedVisit_IsDrawn_AndComesWhenItsDayPasses()
        {
            Calm();
            Game.Run(() => P.m_customData.Remove("WeldaVex.nextVisit"));
            AccessTools.Field(typeof(Plugin), "_lastVisit").SetValue(Plugin.Instance, -99999f);
            _g.Type("/wait 6");
            double at = double.Parse(P.m_customData["WeldaVex.nextVisit"], CultureInfo.InvariantCulture);
            double now = ZNet.instance.GetTimeSeconds();
            Assert.InRange(at - now, 0.1 * EnvMan.instance.m_dayLengthSec - 10, 5.0 * EnvMan.instance.m_dayLengthSec);

            Game.Run(() => ZNet.instance.SetNetTime(at + 1));
            var o = _g.Type("/wait 15");
            Assert.Contains("comes on the planned visit.", o);
            Assert.Contains("[screen] text: ", o);
            Assert.True(double.Parse(P.m_customData["WeldaVex.nextVisit"], CultureInfo.InvariantCulture) > at);
        }

        [Fact]
        public void ForcedTalks_ShowTheRavensLines()
        {
            Ravens(true);
            for (int i = 0; i < 40 && TalkBubble.Playing(P); i++) _g.Type("/wait 1");
            var o = _g.Type("raven talk", "/wait 12");
            for (int i = 0; i < 3 && !o.Contains("[chat] <color=#6EC1FF>Хугін"); i++) o += _g.Type("/wait 4");   // a long opening word of Munin's (up to 10 s) holds Hugin's reply
            Assert.Contains("[console] Розмова: idle", o);
            Assert.Contains("[chat] <color=#6EC1FF>Хугін</color><color=#8A93A0> → Мунін</color>: ", o);
            _g.Type("/wait 10");
            _g.Quiet();   // no raven's word showing: it would hold the forced word back
            o = _g.Type("raven emote dance", "/wait 6");
            Assert.Contains("[console] Слово про емоцію: dance.", o);
            Assert.Contains("[screen] text: ", o);
            o = _g.Type("/wait 10", "raven dummy", "/wait 15");
            // Its ravens may still be busy with a line of their own: ask again a little later.
            for (int i = 0; i < 4 && !o.Contains("[console] Розмова «pals»"); i++) o += _g.Type("raven cross pals", "/wait 10");
            _g.Type("raven dummy remove");
            Assert.Contains("[console] Розмова «pals»", o);
            Assert.Contains("<nobr>→  ", o);
        }

        [Fact]
        public void PassTalk_MannerClosingOnItsLastPhrase_SaysIt()
        {
            // The guide raven stays out of it, so a long run leaves no guide visit due behind.
            bool guide = Guide.Enabled;
            Guide.Enabled = false;
            string o = "";
            try
            {
                Ravens(true);
                // Voice 40 gives both ravens a manner that closes on the last phrase of its list: Hugin's «Ага.»,
                // Munin's «Ото так, курва.»; one code, one cooldown on closing phrases, so the first one said ends the loop.
                _g.Type("raven voice h 40", "raven voice m 40");
                ((System.Collections.IDictionary)AccessTools.Field(typeof(Manner), "EndNext").GetValue(null)).Clear();
                var closed = new System.Text.RegularExpressions.Regex(@"\[chat\] [^\n]*(Хугін</color><color=#8A93A0> → Мунін</color>: [^\n]* Ага\.|Мунін</color><color=#8A93A0> → Хугін</color>: [^\n]* Ото так, курва\.)\r?\n");
                // A closing phrase comes on about one line in six: pass words until one does.
                for (int i = 0; i < 60 && !closed.IsMatch(o) && !o.Contains("помилка"); i++) o += _g.Type("raven pass", "/wait 1");
                Assert.DoesNotContain("raven: помилка", o);
                Assert.Matches(closed, o);
            }
            finally
            {
                _g.Type("raven voice h reset", "raven voice m reset");
                for (int i = 0; i < 20 && TalkBubble.Playing(P); i++) _g.Type("/wait 1");
                Guide.Enabled = guide;
            }
        }

        [Fact]
        public void ForcedTalk_WithoutBothRavens_SaysWhyNot()
        {
            Ravens(false);
            Assert.Contains("[console] Для розмови потрібні обидва ворони на плечах.", _g.Type("raven talk"));
        }

        [Fact]
        public void Mockery_PicksAVictim()
        {
            Ravens(true);
            _g.Type("raven victim stop");   // a mockery still running answers with its time left
            var o = _g.Type("raven victim me", "/wait 3");
            Assert.Contains("обрав жертвою… тебе", o);
            Assert.Contains("дражнить Ragnar.", o);
            _g.Type("raven victim stop");
        }

        [Fact] // When the raven's own person falls, the mockery says whole sentences, never a bare verb or a sentence inside a sentence
        public void Mockery_OfTheOwnPersonFalling_IsWholeSentences()
        {
            foreach (var f in new[] { "hugin_patterns.txt", "munin_patterns.txt" }) File.Delete(Path.Combine(Plugin.Instance.PhraseDir, f));
            Game.Run(() => { using (Lang.Phrase()) Composer.EnsureDefaults(Plugin.Instance.PhraseDir); });
            _g.Type("/wait 3");   // the phrase books are read again
            foreach (bool munin in new[] { false, true })
                for (int i = 0; i < 40; i++)
                {
                    string line = null;
                    Game.Run(() => line = Composer.ComposeTag(Plugin.Instance.PhraseDir, P, munin, "victim_own_ev_fall"));
                    Assert.Matches(@"[.!?…]$", line);
                    Assert.DoesNotMatch(@"Ти \p{Lu}", line);
                }
        }

        [Fact]
        public void Language_ReadsItsWordsFile_AndFallsBackToTheText()
        {
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch", "lang", "Testish");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "words.txt"), "# test\n{0} (звичайний) летить до тебе. = {0} (normal) flies to you.\nХугін = Hugin\n");
            var lang = (ConfigEntry<string>)Plugin.Instance.Config[new ConfigDefinition("0. Language", "Language")];
            Calm();
            try
            {
                lang.Value = "Testish";
                Assert.Contains("[console] Hugin (normal) flies to you.", _g.Type("raven visit hugin"));
                Assert.Contains("[console] Мунін (швидкий) летить до тебе.", _g.Type("raven quick munin"));
            }
            finally
            {
                lang.Value = "Auto";
                Calm();
            }
        }
        [Fact] // The ravens' phrase file, as the mod writes it when it is missing, holds every list of their lines
        public void PhraseFile_WrittenAnew_HoldsTheLaterListsToo()
        {
            var file = Path.Combine(Plugin.Instance.PhraseDir, "hugin_patterns.txt");
            File.Delete(file);
            Game.Run(() => { using (Lang.Phrase()) Composer.EnsureDefaults(Plugin.Instance.PhraseDir); });
            var text = File.ReadAllText(file);
            Assert.Contains("[mead_sip]", text);
            Assert.Contains("[arm_hint]", text);
        }

        [Fact]
        public void VoiceEngine_Connected_SpeaksEachCardInItsBirdsVoice_TillSwitchedOff()
        {
            // The stand-in voice mod loaded beside the plug-in, as the host's --voice does.
            var o = Game.Run(() => HostStart.Voice());
            Assert.Contains("Voice: Raven voice stand-in connected (Ukrainian)", o);
            var cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            Assert.Contains("[8. Voice]", cfg);
            Assert.Contains("Voice volume = ", cfg);
            var aloud = (ConfigEntry<bool>)Plugin.Instance.Config[new ConfigDefinition("8. Voice", "Ravens speak aloud")];
            try
            {
                aloud.Value = true;
                Ravens(true);
                for (int i = 0; i < 40 && TalkBubble.Playing(P); i++) _g.Type("/wait 1");
                o = _g.Type("raven talk");
                for (int i = 0; i < 30 && !o.Contains("[chat] "); i++) o += _g.Type("/wait 0.5");
                // Each line made in its bird's voice; the first card shows with its clip playing, as long as the engine made it.
                var made = Regex.Matches(o, @"line \d+ \(([hm]), voice (\d+), \d+ Hz\): \d+ syllables, ([\d.]+) s: ([^\r\n]+)").ToList();
                var first = made.First(m => o.Contains("</color>: " + m.Groups[4].Value));
                var playing = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.name == "RavenWatch_VoiceLine" && a.isPlaying).ToList();
                Assert.Contains(playing, a => a.clip.length.ToString("0.00", CultureInfo.InvariantCulture) == first.Groups[3].Value);
                Assert.NotEqual(made.First(m => m.Groups[1].Value == "h").Groups[2].Value, made.First(m => m.Groups[1].Value == "m").Groups[2].Value);

                // Switched off: the engine stops, the cards come at once and silent.
                aloud.Value = false;
                for (int i = 0; i < 40 && TalkBubble.Playing(P); i++) _g.Type("/wait 1");
                o = _g.Type("raven talk", "/wait 12");
                Assert.Contains("[chat] ", o);
                Assert.DoesNotContain("Raven voice stand-in: line", o);
                Assert.Contains("already speaks: refused", Game.Run(() => HostStart.Voice()));
            }
            finally
            {
                aloud.Value = false;
                for (int i = 0; i < 40 && TalkBubble.Playing(P); i++) _g.Type("/wait 1");
                Game.Run(() => { Game.NoRavens(); Plugin.Instance.RemoveOurTexts(); });
            }
        }

        [Fact]
        public void Reactive_AfterANotableEvent_ARavenSpeaksOfIt()
        {
            Ravens(true);
            Calm();
            // No planned visit due meanwhile and no Guide topic (with the gap after the last raven cleared below, either would come first).
            string planned = P.m_customData.TryGetValue("WeldaVex.nextVisit", out var at) ? at : null;
            P.m_customData["WeldaVex.nextVisit"] = (ZNet.instance.GetTimeSeconds() + 10.0 * EnvMan.instance.m_dayLengthSec).ToString("R", CultureInfo.InvariantCulture);
            bool guide = Guide.Enabled;
            Guide.Enabled = false;
            foreach (var f in new[] { "_lastVisit", "_lastReactive" }) AccessTools.Field(typeof(Plugin), f).SetValue(Plugin.Instance, -99999f);
            AccessTools.Field(typeof(Plugin), "_quietCooldown").SetValue(Plugin.Instance, 0f);
            Game.Run(() => { Director.Reset(); Diary.ClearEvents(); Diary.Add(Ev.Level, "$skill_run", 20); });   // the talk budget of earlier lines spent
            string o;
            try { o = ""; for (int k = 0; k < 14; k++) { Game.Run(() => Director.Reset()); o += _g.Type("/wait 5"); } }   // the ravens' own chatter meanwhile doesn't spend the budget the reaction needs
            finally { if (planned != null) P.m_customData["WeldaVex.nextVisit"] = planned; Guide.Enabled = guide; }
            Assert.Contains(" reacts to: ", o);
            Assert.Contains("[screen] text: ", o);
        }
    }
}
