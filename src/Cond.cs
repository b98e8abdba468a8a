/*
 * Evaluates one story condition for a player. A test that throws counts as false and is logged
 * only once, and Not then inverts the result.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class Cond
    {
        public StoryCond.Kind Kind;
        public string Text = "";
        public string[] A = new string[0];
        public bool Not;
        bool _told;
        internal bool Test(Player p)
        {
            bool r;
            try { r = Kind.Test(p, A); }
            catch (Exception e) { if (!_told) { _told = true; Story.Log("condition «" + Text + "»: " + e); } r = false; }
            return Not ? !r : r;
        }
    }
}
