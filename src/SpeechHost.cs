/*
 * Owns the overlay canvas that holds every speech card and runs their lifecycle each frame. Show
 * extends a matching live card or ends the talker's earlier card for the same raven before adding
 * a new one. It then ends the oldest cards past the docked and non-dockable limits. Update drops
 * dead cards and places the rest, stacking docked cards downward from the hotbar's corner or a
 * fallback point. It then separates overlapping floating cards, moves every card and dims all
 * docked cards except the newest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal sealed class SpeechHost : MonoBehaviour
    {
        internal const int MaxForeign = 3;
        private Canvas _canvas;
        private readonly List<SpeechCard> _cards = new List<SpeechCard>();
        /// <summary>
        /// Scratch list reused by Spread to avoid allocating each frame.
        /// </summary>
        private readonly List<SpeechCard> _over = new List<SpeechCard>();
        /// <summary>
        /// Time of the next hotbar corner lookup; it is refreshed every half second.
        /// </summary>
        private float _hotCheck;
        private Vector2 _hotAt;
        private bool _hotFound;

        /// <summary>
        /// Scales from a 1920×1080 reference and matches height fully, so the scale factor follows
        /// screen height. Example: a 2160-pixel-high screen gives 2.
        /// </summary>
        private void Awake()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5;
            CanvasScaler s = gameObject.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 1f;
        }

        /// <summary>
        /// Falls back to 1 when no canvas exists.
        /// </summary>
        internal float Scale { get { return _canvas != null ? _canvas.scaleFactor : 1f; } }

        /// <summary>
        /// Cards that are already ending do not count as showing.
        /// </summary>
        internal bool Has(GameObject talker) { foreach (SpeechCard c in _cards) if (c.Talker == talker && !c.Ending) return true; return false; }

        /// <summary>
        /// Only starts the cards' ending; Update destroys them once they report Dead.
        /// </summary>
        internal void Clear(GameObject talker)
        {
            foreach (SpeechCard c in _cards)
                if (c.Talker == talker) c.End();
        }

        internal SpeechCard Show(GameObject talker, Vector3 offset, float range, float seconds, bool munin, string name, string text, bool dockable)
        {
            // Non-dockable cards stay 25% longer. The boost applies before the duplicate check, so
            // a re-shown line is extended by the boosted time too.
            if (!dockable) seconds *= 1.25f;
            string clean = text != null ? text.Replace(RavenSpeech.Mock, "") : text;
            // Re-showing the same line from the same talker and raven extends the live card rather
            // than adding a copy.
            foreach (SpeechCard c in _cards)
                if (c.Talker == talker && c.IsMunin == munin && c.Text == clean && !c.Ending)
                {
                    c.Extend(seconds);
                    return c;
                }
            foreach (SpeechCard c in _cards)
                if (c.Talker == talker && c.IsMunin == munin) c.End();
            SpeechCard card = SpeechCard.Make(transform, munin, name, text);
            card.Talker = talker;
            card.Offset = offset;
            card.Range = range;
            card.Dockable = dockable;
            card.Extend(seconds);
            // _cards is in creation order, so the loops below end the oldest cards first: docked
            // ones past three and non-dockable ones past MaxForeign.
            _cards.Add(card);
            while (CountDocked() > 3) OldestDocked().End();
            while (CountForeign() > MaxForeign) OldestForeign().End();
            return card;
        }

        /// <summary>
        /// Sorts live floating cards by bottom edge (Target.y − H). Each later card that overlaps
        /// an earlier one is pushed up until its bottom sits gap above that card's top. Passes
        /// repeat because one push can cause a new overlap. Example: b at y 100 with a.H 40 and gap
        /// 6 moves a to 146, bottom 106.
        /// </summary>
        private void Spread(float s)
        {
            _over.Clear();
            foreach (SpeechCard c in _cards)
                if (!c.Dead && c.Over && !c.Docked && !c.Ending) _over.Add(c);
            if (_over.Count < 2) return;
            _over.Sort(delegate (SpeechCard a, SpeechCard b) { return (a.Target.y - a.H).CompareTo(b.Target.y - b.H); });
            float gap = 6f * s;
            for (int i = 1; i < _over.Count; i++)
            {
                SpeechCard a = _over[i];
                for (int pass = 0; pass < _over.Count; pass++)
                {
                    bool moved = false;
                    for (int j = 0; j < i; j++)
                    {
                        SpeechCard b = _over[j];
                        bool overlap_x = a.Target.x < b.Target.x + b.W && b.Target.x < a.Target.x + a.W;
                        bool overlap_y = a.Target.y - a.H < b.Target.y + gap && b.Target.y - b.H < a.Target.y;
                        if (overlap_x && overlap_y)
                        {
                            a.Target = new Vector2(a.Target.x, b.Target.y + gap + a.H);
                            moved = true;
                        }
                    }
                    if (!moved) break;
                }
            }
        }

        private int CountDocked()
        {
            int n = 0;
            foreach (SpeechCard c in _cards) if (c.Docked && !c.Ending) n++;
            return n;
        }

        private SpeechCard OldestDocked()
        {
            foreach (SpeechCard c in _cards) if (c.Docked && !c.Ending) return c;
            return null;
        }

        private int CountForeign()
        {
            int n = 0;
            foreach (SpeechCard c in _cards) if (!c.Dockable && !c.Ending) n++;
            return n;
        }

        private SpeechCard OldestForeign()
        {
            foreach (SpeechCard c in _cards) if (!c.Dockable && !c.Ending) return c;
            return null;
        }

        /// <summary>
        /// Cards are placed as hidden while the inventory, map, menu or store is open or the game
        /// is paused.
        /// </summary>
        private static bool Hidden()
        {
            return InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible() || Game.IsPaused();
        }

        private void Update()
        {
            // With no cards, hotbar polling is skipped too.
            if (_cards.Count == 0) return;
            bool hidden = Hidden();
            if (Time.unscaledTime >= _hotCheck)
            {
                _hotCheck = Time.unscaledTime + 0.5f;
                _hotFound = RavenSpeech.HotbarBottomLeft(out _hotAt);
            }
            float s = Scale;
            // Docking starts 10 scaled pixels below the hotbar's corner, or 32 scaled pixels in
            // and 150 scaled pixels below the top of the screen when no hotbar is found.
            Vector2 start = _hotFound ? new Vector2(_hotAt.x, _hotAt.y - 10f * s) : new Vector2(32f * s, Screen.height - 150f * s);
            Camera cam = Utils.GetMainCamera();
            float stack = start.y;
            for (int i = 0; i < _cards.Count; i++)
            {
                SpeechCard card = _cards[i];
                // Stepping i back after RemoveAt keeps the next card from being skipped.
                if (card.Dead) { Destroy(card.gameObject); _cards.RemoveAt(i); i--; continue; }
                card.Place(cam, hidden, new Vector2(start.x, stack), s);
                // Each live docked card moves the next slot down by its unscaled height plus 8,
                // times the scale.
                if (!card.Dead && card.Docked && !card.Ending) stack -= (card.Height + 8f) * s;
            }
            Spread(s);
            foreach (SpeechCard card in _cards) if (!card.Dead) card.Move(hidden, s);
            SpeechCard top = null;
            // The last docked card in creation order is the newest; every other docked card is
            // marked Older.
            foreach (SpeechCard c in _cards) if (c.Docked && !c.Ending) top = c;
            foreach (SpeechCard c in _cards) c.Older = c.Docked && top != null && c != top;
        }
    }
}
