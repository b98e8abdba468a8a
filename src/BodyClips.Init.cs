using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // BodyClips' tables of the player's body and its tuning numbers, which no part fills. The clips
    // and rules come from the embedded RavenWatch.clips.* files and the config folder
    // (player_anims/), so the built-in lists stay empty.
    internal static partial class BodyClips
    {
        static BodyClips()
        {
            // Each arm reaches its hand and each leg its foot; an elbow bends back and down, a knee
            // forward (the body's own frame).
            Limbs = new[]
            {
                new Limb { Name = "@LeftHand", Upper = "LeftArm", Lower = "LeftForeArm", End = "LeftHand", Pole = new Vector3(-0.3f, -1f, -0.5f) },
                new Limb { Name = "@RightHand", Upper = "RightArm", Lower = "RightForeArm", End = "RightHand", Pole = new Vector3(0.3f, -1f, -0.5f) },
                new Limb { Name = "@LeftFoot", Upper = "LeftUpLeg", Lower = "LeftLeg", End = "LeftFoot", Pole = new Vector3(0f, 0.3f, 1f) },
                new Limb { Name = "@RightFoot", Upper = "RightUpLeg", Lower = "RightLeg", End = "RightFoot", Pole = new Vector3(0f, 0.3f, 1f) },
            };
            // The look turns at most so far, the neck taking its share of it first.
            LookMost = 70f;
            LookNeck = 0.4f;
            // An eased clip without a fade line fades in and out this long.
            EasedFade = 0.3f;
            // A limb's miss is measured once its target holds this much weight.
            MissFrom = 0.5f;
            // A planted foot's kept pole lets go over PoleFor seconds or PoleAway metres; a pole
            // within PoleSame degrees of the limb's own doesn't count as turned.
            PoleFor = 0.5f; PoleAway = 0.3f;
            PoleSame = 20f;
            // A foot is carried from where it stood until its target has moved PlantAway metres,
            // and only when it stood no more than PlantMost off the clip's first key.
            PlantAway = 0.3f; PlantMost = 0.3f;
            // A knee or elbow this far off its limb's line counts as bent, metres.
            BentEnough = 0.02f;
            // Turn (the bone's own axes), Frame (the body's frame), Aim (pointing at its next bone).
            ModeWords = new[] { "turn", "frame", "aim" };
            ModeNamesSrc = new[] { "Свої осі", "Повернути", "Куди дивиться" };
            Next = new Dictionary<string, string>
            {
                { "Hips", "Spine" }, { "Spine", "Spine1" }, { "Spine1", "Spine2" }, { "Spine2", "Neck" }, { "Neck", "Head" },
                { "LeftShoulder", "LeftArm" }, { "LeftArm", "LeftForeArm" }, { "LeftForeArm", "LeftHand" },
                { "RightShoulder", "RightArm" }, { "RightArm", "RightForeArm" }, { "RightForeArm", "RightHand" },
                { "LeftUpLeg", "LeftLeg" }, { "LeftLeg", "LeftFoot" }, { "LeftFoot", "LeftToeBase" },
                { "RightUpLeg", "RightLeg" }, { "RightLeg", "RightFoot" }, { "RightFoot", "RightToeBase" },
            };
            // A rule's clip plays at least MinHold seconds; a clip played once fades out at its end
            // over EndFade; the bones ease to what the clips say over Smoothing seconds.
            MinHold = 0.5f;
            EndFade = 0.3f;
            Smoothing = 0.05f;
            // The values BodyAnimator measures, by their index there.
            Values = new[] { "speed", "forward", "side", "vy", "turn", "ground", "water", "air", "height", "attack", "accel", "aim", "armed" };
            ValueNamesSrc = new[]
            {
                "швидкість, м/с", "уперед, м/с (− назад)", "убік, м/с (+ вправо)", "угору, м/с (− падає)",
                "поворот, °/с (+ вправо)", "на землі (1/0)", "у воді (1/0)", "у повітрі, с", "висота над землею, м",
                "атакує (1/0)", "розгін уперед, м/с²", "цілиться (1/0)", "зброя далекого бою (1/0)",
            };
            // The groups the Character tab lists, top of the body down, so a parent is laid
            // before its children.
            GroupNamesSrc = new[] { "Усе тіло", "Корпус", "Голова", "Ліва рука", "Права рука", "Ліва нога", "Права нога" };
            Groups = new[]
            {
                new[] { Body, Move },
                new[] { "Hips", "Spine", "Spine1", "Spine2" },
                new[] { "Neck", "Head" },
                new[] { "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand" },
                new[] { "RightShoulder", "RightArm", "RightForeArm", "RightHand" },
                new[] { "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase" },
                new[] { "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" },
            };
            Clips = new Dictionary<string, PAnimClip>();
            Rules = new List<PAnimRule>();
            Builtin = new string[0];
            BuiltinRules = "";
            // Now and then, as a raven speaks: at most once in ListenEvery seconds.
            ListenChance = 0.35f;
            ListenEvery = 20f;
            Asked = new HashSet<string>();
            Seen = new Dictionary<Player, string>();
        }
    }
}
