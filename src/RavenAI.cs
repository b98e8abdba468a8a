/*
 * Declares five internal enumerations for raven acts, sitting clips, sitting events, moods and
 * wear kinds, with no logic of their own.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text; using UnityEngine;
namespace WeldaVex
{
    /// <summary>
    /// Members get default values counting up from zero in declaration order, so Sit is 0 and
    /// FlyOff is 8, and reordering changes them.
    /// </summary>
    internal enum RavenAct { Sit, Land, Arrive, Outing, Hover, Command, Dome, Strike, FlyOff }
    internal enum SitClip { Idle, Idle2, Idle3, Idle4, Talk, TurnLeft, TurnRight }
    internal enum SitEv { Hurt, Boss, Kill, Work, Eat, Pick, Pet, Fall }
    internal enum SitMood { Calm, Alert, Curious, Drowsy }
    internal enum WearKind { Freya, Baldr, Heimdall }
}
