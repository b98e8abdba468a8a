/*
 * Keeps a door closed for the local player while LocState reports it locked or shut. Every
 * LookEvery seconds Look refreshes those flags. If the networked door state is open and no other
 * player is within OthersNear, Look takes ownership and writes the state closed. On every frame of
 * the override, LateUpdate sets the animator state to 0 and deactivates m_openEnable. Open lets a
 * shut but unlocked door be opened until the shut condition lapses.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class LocDoorView : MonoBehaviour
    {
        internal static float LookEvery = 0.25f, OthersNear = 30f;

        private Door _door;
        private ZNetView _nv;
        private Animator _anim;
        /// <summary>
        /// _opened marks a shut door the player opened through Open; Look keeps it open until
        /// ShutForMe turns false. _held records that LateUpdate overrode the door on the last
        /// frame.
        /// </summary>
        private bool _locked, _shut, _opened, _held;
        private float _next;

        private static readonly System.Reflection.FieldInfo FAnim = AccessTools.Field(typeof(Door), "m_animator");
        private static readonly System.Reflection.FieldInfo FRev = AccessTools.Field(typeof(Door), "m_lastDataRevision");

        private void Awake()
        {
            _door = GetComponent<Door>();
            _nv = GetComponent<ZNetView>();
            _anim = _door != null && FAnim != null ? FAnim.GetValue(_door) as Animator : null;
        }

        internal bool Open()
        {
            if (!_shut) return false;
            _opened = true;
            _shut = false;
            // The result says whether the door is open in the world (ZDO state nonzero); the local
            // flags change either way.
            return _nv != null && _nv.IsValid() && _nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        }

        private void LateUpdate()
        {
            if (_door == null || _anim == null) return;

            if (Time.time >= _next) Look();

            if (_locked || _shut)
            {
                if (_anim.GetInteger("state") != 0) _anim.SetInteger("state", 0);
                if (_door.m_openEnable != null && _door.m_openEnable.activeSelf)
                    _door.m_openEnable.SetActive(false);
                _held = true;
                return;
            }

            if (_held)
            {
                _held = false;
                // Runs once, on the first frame after the override ends, writing uint.MaxValue
                // into the door's private revision field.
                if (FRev != null) FRev.SetValue(_door, uint.MaxValue);
            }
        }

        private void Look()
        {
            _next = Time.time + LookEvery;

            _locked = LocState.LockedForMe(_door);
            bool shut = !_locked && LocState.ShutForMe(_door);
            if (!shut) _opened = false;
            _shut = shut && !_opened;

            if (!_locked && !_shut) return;
            if (_nv == null || !_nv.IsValid() || _nv.GetZDO().GetInt(ZDOVars.s_state, 0) == 0) return;
            // No forced close happens while another player is within OthersNear (30 m by default);
            // the local override in LateUpdate still applies.
            if (OtherNear()) return;

            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            _nv.GetZDO().Set(ZDOVars.s_state, 0, false);
            Story.Log("door " + Utils.GetPrefabName(gameObject) + ": was open in the world, shut (" +
                      (_locked ? "locked" : "shutdoors") + ")");
        }

        private bool OtherNear()
        {
            Player me = Player.m_localPlayer;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p != me && Vector3.Distance(p.transform.position, transform.position) < OthersNear)
                    return true;
            }
            return false;
        }
    }
}
