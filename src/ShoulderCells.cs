using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// A place for each raven: two small discs on the shoulders of the TalmeVik window,
    /// the left one for Munin and the right one for Hugin.
    /// Hovering grows only what is drawn; the cell keeps following the head it is fitted to.
    /// </summary>
    internal sealed class ShoulderCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        static readonly Color Gold = new Color(0.85f, 0.72f, 0.43f);
        static readonly Color Dim = new Color(0.35f, 0.31f, 0.25f);
        static readonly Color Back = new Color(0.08f, 0.07f, 0.06f, 0.92f);

        internal bool Munin;
        internal RectTransform Rt;
        internal Delegate TipProvider;

        Image _rim, _icon;
        CanvasGroup _cg;
        UITooltip _tip;
        float _scale = 1f;
        bool _over;
        ItemDrop.ItemData _shown;

        int _state = -1;                       // what sat last time we looked: empty, here, sent away
        float _nextRefresh;

        object _emptyTip, _tipObj;
        ItemDrop.ItemData _tipItem;
        bool _tipAway;
        float _tipUntil;

        internal static ShoulderCell Make(Transform parent, bool munin, Sprite disc, GameObject tipPrefab)
        {
            var go = new GameObject(munin ? "RavenWatch_ShoulderMunin" : "RavenWatch_ShoulderHugin",
                typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<ShoulderCell>();
            c.Munin = munin;
            c.Rt = go.transform as RectTransform;
            c.Rt.anchorMin = c.Rt.anchorMax = c.Rt.pivot = new Vector2(0.5f, 0.5f);
            c._cg = go.AddComponent<CanvasGroup>();
            c._rim = go.AddComponent<Image>();
            c._rim.sprite = disc;
            c._rim.raycastTarget = true;

            var bg = new GameObject("back", typeof(RectTransform));
            bg.transform.SetParent(go.transform, false);
            var br = bg.transform as RectTransform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            // The two-pixel inset leaves a ring of the rim image visible around the dark back.
            br.offsetMin = new Vector2(2, 2); br.offsetMax = new Vector2(-2, -2);
            var hole = bg.AddComponent<Image>();
            hole.sprite = disc; hole.color = Back; hole.raycastTarget = false;
            // The mask clips the icon to the disc sprite of the back, so a square icon shows as a
            // circle.
            var mask = bg.AddComponent<Mask>();
            mask.showMaskGraphic = true;

            var ic = new GameObject("icon", typeof(RectTransform));
            ic.transform.SetParent(bg.transform, false);
            var ir = ic.transform as RectTransform;
            ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
            ir.offsetMin = ir.offsetMax = Vector2.zero;
            ir.localScale = new Vector3(munin ? -1 : 1, 1, 1);   // Munin and Hugin face different ways
            c._icon = ic.AddComponent<Image>();
            c._icon.sprite = AbilityIcons.For(munin ? "munin" : "hugin", munin);
            c._icon.preserveAspect = true;
            c._icon.raycastTarget = false;

            // A component tooltip is added only when TalmeVikShoulders.TipFind() returns false; when
            // it returns true, TipShow and TipObject supply the label and Refresh leaves the text
            // alone because _tip stays null.
            if (tipPrefab != null && !TalmeVikShoulders.TipFind())
            {
                c._tip = go.AddComponent<UITooltip>();
                c._tip.m_tooltipPrefab = tipPrefab;
            }
            // Put last among its siblings so the cell draws over the window it is added to and
            // takes the raycast first.
            go.transform.SetAsLastSibling();
            return c;
        }

        internal void Follow(RectTransform head, bool right, float alpha)
        {
            // Reparents to the head's own parent, so both share a coordinate space and the sibling
            // order below means something.
            if (Rt.parent != head.parent) Rt.SetParent(head.parent, false);
            // The cell must come after the head among siblings, or the head draws over it.
            if (Rt.GetSiblingIndex() < head.GetSiblingIndex()) Rt.SetAsLastSibling();

            Rect r = head.rect;
            var local = new Vector3(right ? r.xMax + TalmeVikShoulders.OutX : r.xMin - TalmeVikShoulders.OutX,
                r.yMin - TalmeVikShoulders.DownY, 0f);
            // The corner is computed in the head's local rect and converted to world space, so the
            // cell follows the head's pivot, scale and movement.
            Rt.position = head.TransformPoint(local);
            Rt.sizeDelta = new Vector2(TalmeVikShoulders.Size, TalmeVikShoulders.Size);

            float target = _over ? TalmeVikShoulders.HoverScale : 1f;
            // Frame-rate independent easing: with HoverSpeed 10 and a 1/60 s frame, about 15% of
            // the remaining gap closes each frame. Unscaled time keeps the hover working while the
            // game is paused.
            _scale = Mathf.Lerp(_scale, target, 1f - Mathf.Exp(-TalmeVikShoulders.HoverSpeed * Time.unscaledDeltaTime));
            Vector3 hs = head.localScale;
            // Multiplies the head's scale, so a scaled window scales its cells too, and the hover
            // grows on top of that.
            Rt.localScale = new Vector3(hs.x * _scale, hs.y * _scale, 1f);

            // Only the grown cell needs to be above the others
            if (_over && _scale > 1.01f && Rt.GetSiblingIndex() != Rt.parent.childCount - 1)
                Rt.SetAsLastSibling();

            // Alpha is written only when it changed, to avoid dirtying the canvas every frame.
            if (!Mathf.Approximately(_cg.alpha, alpha)) _cg.alpha = alpha;
        }

        internal void Refresh(Player p)
        {
            // Looked at four times a second at most, unless the cell was just touched.
            if (_state >= 0 && Time.unscaledTime < _nextRefresh) return;
            // The 0.25 s throttle is skipped while _state is -1, which enter and click set to
            // force a rebuild on the next call.
            _nextRefresh = Time.unscaledTime + 0.25f;
            ItemDrop.ItemData now = RavenSeat.On(p, Munin);
            // 0 means the shoulder is empty, 1 means a raven sits there, 2 means a raven is there
            // but Trust.Away reports it sent away.
            int state = now == null ? 0 : (Trust.Away(now) ? 2 : 1);
            // Colours and tooltip text are rebuilt only when the raven or its state changed.
            if (now == _shown && state == _state) return;
            _shown = now;
            _state = state;
            _rim.color = state == 0 ? Dim : Gold;
            _icon.color = state == 2 ? new Color(1f, 1f, 1f, 0.5f)    // sent away: recognisable, gone
                        : state == 0 ? new Color(0.45f, 0.45f, 0.45f, 0.45f)
                                     : Color.white;
            // With no component tooltip, only the colours are kept up to date.
            if (_tip == null) return;
            string title = Munin ? Lang.T("Ліве плече") : Lang.T("Праве плече");
            if (now == null)
            {
                _tip.Set(title, Lang.F("{0}\nПеретягни ворона сюди або на шолом,\nабо клікни — сяде ворон із сумки.",
                        Munin ? Lang.T("Тут сидить Мунін.") : Lang.T("Тут сидить Хугін.")), null, default(Vector2));
                return;
            }
            _tip.Set(now.m_shared.m_name, Lang.F("{0}. Клік — зняти в сумку.\n\n{1}",
                    title + (state == 2 ? " (" + Trust.AwayWord(Munin, now) + ")" : ""),
                    ItemDrop.ItemData.GetTooltip(now, now.m_quality, false, now.m_worldLevel)), null, default(Vector2));
        }

        /// <summary>
        /// Tooltip object built for the shared tooltip path; the empty-shoulder version is cached
        /// in _emptyTip by TalmeVikShoulders.EmptyTip.
        /// </summary>
        internal object TipObject()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData it = p != null ? RavenSeat.On(p, Munin) : null;
            string title = Munin ? Lang.T("Ліве плече") : Lang.T("Праве плече");
            if (it != null)
            {
                bool away = Trust.Away(it);
                // This is called every frame while the cursor stays here, and the full item
                // text is expensive to build. Re-read it at most twice a second or
                // when it really is a different raven.
                if (_tipObj == null || it != _tipItem || away != _tipAway || Time.unscaledTime >= _tipUntil)
                {
                    _tipObj = TalmeVikShoulders.ItemTip(it, title + (away ? " · " + Trust.AwayWord(Munin, it) : ""));
                    _tipItem = it; _tipAway = away; _tipUntil = Time.unscaledTime + 0.5f;
                }
                return _tipObj;
            }
            // The last argument is 2 for the left cell and 1 for the right one.
            return TalmeVikShoulders.EmptyTip(ref _emptyTip, title,
                Lang.F("{0}\nПеретягни ворона сюди або на шолом,\nабо клікни — сяде ворон із сумки.",
                    Munin ? Lang.T("Тут сидить Мунін.") : Lang.T("Тут сидить Хугін.")),
                Munin ? 2 : 1);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            _over = true;                       // scaling settles over the next frames
            _state = -1;                        // refill the label as soon as it is shown
            TalmeVikShoulders.TipShow(Rt, this);
        }

        public void OnPointerExit(PointerEventData e)
        {
            _over = false;
            TalmeVikShoulders.TipExit(Rt);
        }

        // IPointerExit is not guaranteed when the window closes under the pointer
        void OnDisable()
        {
            // Without this reset the cell would reopen still grown and leave its tooltip shown.
            if (_over) { _over = false; TalmeVikShoulders.TipExit(Rt); }
        }

        // Left and right clicks are told apart by TalmeVikShoulders.Clicked
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) TalmeVikShoulders.Clicked(Munin, false);
            else if (e.button == PointerEventData.InputButton.Right) TalmeVikShoulders.Clicked(Munin, true);
            // Whatever the click changed, the next Refresh redraws immediately.
            _state = -1;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class TalmeVikShouldersUpdatePatch
    {
        static void Postfix(InventoryGui __instance)
        {
            try
            {
                TalmeVikShoulders.Update(__instance);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Shoulder cells: " + ex.Message);
                // After any failure the cells are removed and turned off, so an exception is not
                // thrown and logged every frame.
                TalmeVikShoulders.Kill();
                TalmeVikShoulders.Wanted = false;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class TalmeVikShouldersDropPatch
    {
        static void Postfix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            try
            {
                TalmeVikShoulders.SelectedOn(__instance, grid, pos);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Shoulder drop: " + ex.Message);
            }
        }
    }

    // TalmeVik's "take all" must not carry ravens out of a grave that is not the player's own.
    [HarmonyPatch]
    internal static class TalmeVikTakeAllPatch
    {
        /// <summary>
        /// The transfer type is looked up by name; when it is absent, Prepare returns false and
        /// Harmony skips this patch.
        /// </summary>
        static MethodBase TargetMethod()
        {
            Type transfer = AccessTools.TypeByName("VeltatiaLUI.Inv.Transfer");
            if (transfer == null) return null;
            return AccessTools.Method(transfer, "TakeAll",
                new[] { typeof(Inventory), typeof(Inventory), typeof(Container) }, null);
        }

        static bool Prepare()
        {
            return TargetMethod() != null;
        }

        static bool Prefix(Inventory p, Inventory c, Container remote, ref int __result)
        {
            try
            {
                // Only moves into the local player's own inventory are checked; everything else
                // runs the original unchanged.
                if (p == null || c == null || Player.m_localPlayer == null || p != Player.m_localPlayer.GetInventory())
                    return true;
                // In a grave that is not foreign, or any other container, the ravens are handled
                // by GraveRavens.RavensOut and the normal take-all goes ahead.
                if (GraveRavens.ForeignGraveOf(c) == null)
                {
                    GraveRavens.RavensOut(c);
                    return true;
                }
                // When a remote container is involved, a foreign grave holding any raven blocks
                // the whole take-all with a result of 0.
                if (remote != null)
                {
                    foreach (ItemDrop.ItemData it in c.GetAllItems())
                    {
                        bool munin;
                        if (RavenItem.IsRaven(it, out munin))
                        {
                            GraveRavens.NoTaking(munin);
                            __result = 0;
                            return false;
                        }
                    }
                    return true;
                }
                // When TakeAllBut returns true the original still runs; when false, the original
                // is skipped and 1 is reported.
                if (GraveRavens.TakeAllBut(p, c)) return true;
                __result = 1;
                return false;
            }
            catch
            {
                // Any error falls back to the original take-all so looting is never blocked by
                // this patch.
                return true;
            }
        }
    }
}
