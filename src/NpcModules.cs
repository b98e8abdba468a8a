/*
 * Wires the NPC modules together by filling shared registries that other classes own and consult
 * later. These include task handlers keyed by NpcMind.Task, named actor actions in NpcActor.Acts
 * that run from a word array, and console subcommands in Npcs.Commands. The rest are hook lists on
 * NpcActor and NpcMind for harm, hovering, use, ticking, dressing, unloading and removal. None of
 * the lambdas here do work when Wire runs: each only forwards to another module once its registry
 * invokes it. Because most lines append to lists, the order of the calls inside Wire decides where
 * each hook sits in its list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class NpcModules
    {
        /// <summary>
        /// Guards against a second wiring. List adds and the event subscription are not idempotent,
        /// so wiring twice would register every hook, tick and Lang.Changed handler twice.
        /// </summary>
        private static bool _wired;

        internal static void Wire()
        {
            if (_wired) return;
            // The flag is set before any registration, so a call that fails partway will not be
            // retried by a later call.
            _wired = true;

            Lang.Changed += NpcPhrases.Reload;

            NpcTalk.Register();

            // The Left handler clears the actor's meal state with an empty string and closes the
            // container under the plan's Who object. If that object is not found, it passes null
            // to NpcLid.Close.
            NpcMind.Tasks[NpcMind.Task.Eat] = new NpcMind.TaskOf
            {
                Step = NpcMeals.Step,
                Left = (NpcMind m, NpcMind.Plan p) =>
                {
                    NpcEat.Set(m.Actor, "");
                    GameObject place = NpcKit.Find(p.Who);
                    NpcLid.Close(place != null ? place.GetComponentInChildren<Container>() : null);
                }
            };
            // Leaving the plan and the Unkept path both clear the travel mark. Chore, below,
            // registers no Unkept handler.
            NpcMind.Tasks[NpcMind.Task.Travel] = new NpcMind.TaskOf
            {
                Step = NpcTravel.Step,
                Left = (NpcMind m, NpcMind.Plan p) => NpcTravel.Mark(m.Actor, false),
                Unkept = (NpcMind m) => NpcTravel.Mark(m.Actor, false)
            };
            NpcMind.Tasks[NpcMind.Task.Chore] = new NpcMind.TaskOf
            {
                Step = NpcChores.Step,
                Left = NpcChores.Left
            };
            NpcMenu.Wire();

            NpcResident.Deeds();
            NpcWorker.Deeds();
            NpcTidy.Deeds();
            NpcKitchen.Deeds();

            // Act handlers receive the actor and the split words, with w[0] being the verb itself,
            // which is why the handlers below read arguments from index 1.
            NpcActor.Acts["hire"] = NpcTalk.Hire;
            NpcActor.Acts["unhire"] = (a, w) => NpcTalk.Unhire(a);
            NpcActor.Acts["eat"] = (a, w) =>
            {
                float f;
                // Needs a hunger component and a number in w[1], parsed with the invariant culture
                // so "12.5" works in any locale. The amount is clamped to 0–90 and any further
                // words become the description: "eat 120 bread soup" calls Eat(90, "bread soup"),
                // while "eat abc" ends in NotDone.
                if (a.Hunger != null && w.Length > 1 && float.TryParse(w[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f))
                    a.Hunger.Eat(Mathf.Clamp(f, 0f, 90f),
                        w.Length > 2 ? string.Join(" ", w, 2, w.Length - 2) : "");
                else NpcActor.NotDone();
            };
            NpcActor.Acts["lever"] = (a, w) =>
            {
                // Strips the verb and hands the remaining words to NpcLevers.Do. The result string
                // is logged with the actor id in front; a bare "lever" passes an empty array.
                var rest = new string[w.Length - 1];
                System.Array.Copy(w, 1, rest, 0, rest.Length);
                Npcs.Log(a.Id + ": " + NpcLevers.Do(a, rest));
            };
            NpcActor.Acts["revive"] = (a, w) =>
            {
                // A missing or unparsable second word leaves wrong at 0, since TryParse writes 0
                // on failure, so "revive x" revives with 0.
                long wrong = 0;
                if (w.Length > 1) long.TryParse(w[1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out wrong);
                if (a.Vitals != null) a.Vitals.Revive(wrong);
            };
            NpcActor.Acts["dosed"] = (a, w) => { if (a.Vitals != null) a.Vitals.Dosed(); };
            NpcActor.Acts["letrest"] = (a, w) => NpcToil.LetRest(a);
            NpcActor.Acts["stay"] = (a, w) => NpcToil.Stay(a);
            NpcActor.Acts["walkwith"] = NpcTalk.WalkWith;
            NpcActor.Acts["requestdone"] = (a, w) =>
            {
                // Ignored when no request id follows the verb.
                if (w.Length > 1) NpcRequests.Done(a, w[1]);
            };
            NpcActor.Acts["rescuemode"] = (a, w) =>
                NpcRescueSite.Mode(a, w.Length > 1 ? string.Join(" ", w, 1, w.Length - 1) : "");
            NpcActor.Acts["rescuetime"] = (a, w) =>
            {
                int made;
                long secs;
                // Both numbers must parse, otherwise nothing is kept and nothing is reported.
                if (w.Length > 2 && int.TryParse(w[1], out made) && long.TryParse(w[2], out secs))
                    NpcRescue.Keep(a.Zdo, made, secs);
            };
            // Uses the closest player within 12 units of the actor, which may be none.
            NpcActor.Acts["goaway"] = (a, w) => NpcRescueHits.GoAway(
                a, Player.GetClosestPlayer(a.transform.position, 12f));

            // Both verbs share one handler, which has only w[0] to tell them apart.
            NpcActor.Acts["remember"] = NpcMemory.Act;
            NpcActor.Acts["forget"] = NpcMemory.Act;
            NpcActor.Acts["attitude"] = NpcAttitude.Act;
            NpcPhrases.ValueSources.Add(NpcMemory.Values);
            NpcVoice.Sources.Add(NpcMemory.Themes);
            NpcPhrases.Variants.Add(NpcAttitude.Variant);
            NpcVoice.Sources.Add(NpcNews.Themes);
            NpcPhrases.ValueSources.Add(NpcVoice.YouValues);

            NpcVoice.Sources.Add(NpcTalk.AskThemes);
            NpcVoice.Sources.Add(NpcVoice.YouMade);

            NpcMind.FightOver.Add(NpcMemory.FightEnded);

            // Assigned rather than added, so this replaces any earlier delegate. The mutter is
            // "nap" only when the current plan's pose is "rest", and "wash" otherwise, including
            // when there is no mind or plan.
            NpcMind.PoseReached = (a) =>
                NpcChatter.Mutter(a, a.Mind != null && a.Mind.Current != null
                    && a.Mind.Current.Pose == "rest" ? "nap" : "wash");

            // Five predicates are added here: downed, travelling, hired but not resident, in a
            // rescue with the "inneed" flag, and unseen immortal definitions.
            NpcActor.Unhurt.Add((a) => NpcVitals.IsDown(a));
            NpcActor.Unhurt.Add((a) =>
                a.Zdo != null && a.Zdo.GetBool(NpcTravel.KTravel, false));
            NpcActor.Unhurt.Add((a) =>
                NpcTalk.Hired(a) && !NpcResident.Is(a));
            NpcActor.Unhurt.Add((a) =>
                a.Zdo != null && a.Zdo.GetString(NpcRescue.KKind, "").Length > 0
                    && NpcLevers.Flag(a, "inneed"));
            NpcActor.Unhurt.Add((a) =>
                a.Def != null && a.Def.Unseen && !a.Def.Mortal);
            // Hired actors and residents are listed here. A hired resident is excluded from the
            // hired predicate above, so it appears only in this list.
            NpcActor.Hurtable.Add(NpcTalk.Hired);
            NpcActor.Hurtable.Add(NpcResident.Is);

            // Hooks run in this order: locker migration, then look generation, then backstory.
            // Both lambdas always return true and dereference Def and Zdo without checks.
            NpcActor.BeforeDressed.Add(NpcLocker.Migrate);
            NpcActor.BeforeDressed.Add((a) =>
            {
                // A generated actor with no stored look gets one made. ApplyDef then runs again so
                // the new look takes effect.
                if (a.Def.Generated
                    && a.Zdo.GetString(NpcSettlers.KLook, "").Length == 0)
                { NpcSettlers.Make(a); a.ApplyDef(); }
                return true;
            });
            NpcActor.BeforeDressed.Add((a) =>
            {
                if (a.Def.Generated) NpcBackstory.Ensure(a);
                return true;
            });

            NpcActor.Ticks.Add(NpcWalkTest.Tick);

            NpcFailTest.Wire();
            // Command handlers get the player, the target actor, the full argument array and the
            // aimed-at object. The first argument after the target is read at index 3.
            Npcs.Commands["fail"] = (p, who, a, aim) => NpcFailTest.Cmd(who, a);
            Npcs.Commands["talk"] = (p, who, a, aim) => NpcTalk.Walk(who, p);
            // The count comes from a[3] with 3 as the default and is clamped to 1–10, so "20"
            // gives 10 samples.
            Npcs.Commands["words"] = (p, who, a, aim) =>
                NpcPhrases.Sample(who, p,
                    a.Length > 3 ? Mathf.Clamp(Errands.I(a[3], 3), 1, 10) : 3);

            NpcActor.Ticks.Add(NpcNews.Tick);
            NpcActor.Ticks.Add(NpcGear.Carry);
            // An unset remark time (zero or below) is pushed 30–90 seconds ahead before the voice
            // tick runs, so a new actor does not speak at once.
            NpcActor.Ticks.Add((a) =>
            {
                if (a.NextRemark <= 0f)
                    a.NextRemark = Time.time + UnityEngine.Random.Range(30f, 90f);
                NpcVoice.Tick(a);
            });
            // These four hooks ignore the actor they are given.
            NpcActor.Everywhere.Add((a) => NpcMap.Tick());
            NpcActor.Everywhere.Add((a) => NpcNews.Lands());
            NpcActor.Everywhere.Add((a) => NpcLid.Tick());
            NpcActor.Everywhere.Add((a) => NpcNav.Tick());
            NpcActor.Everywhere.Add(NpcGear.Stance);
            NpcActor.Everywhere.Add(NpcPoseWatch.Ensure);
            NpcActor.Everywhere.Add(NpcFade.Keep);
            NpcActor.Acts["fade"] = NpcFade.Act;
            // Null means no opinion. Definitions with a positive Echo claim use with true and show
            // only the name on hover.
            NpcActor.UseInstead.Add((a, p) => a.Def != null && a.Def.Echo > 0f ? true : (bool?)null);
            NpcActor.HoverInstead.Add((a) => a.Def != null && a.Def.Echo > 0f ? a.Name : null);
            NpcForeignCamera.Wire();
            NpcNature.Wire();
            NpcPlaces.Wire();
            NpcFeel.Wire();
            NpcStance.Wire();
            NpcActor.Unloaded.Add(NpcRequests.Forget);

            NpcGoals.Wire();

            NpcActor.Ticks.Add(NpcLife.Tick);
            NpcPatience.Wire();
            NpcFavours.Wire();
            NpcPromises.Wire();
            NpcArcs.Wire();
            NpcTasks.Wire();
            NpcThreads.Wire();
            NpcAway.Wire();
            NpcWake.Wire();

            NpcActor.Acts["quarrel"] = NpcAttitude.QuarrelAct;
            NpcActor.Ticks.Add(NpcAttitude.Tick);
            NpcActor.Unloaded.Add(NpcAttitude.Forget);
            NpcPhrases.ValueSources.Add(NpcAttitude.Values);
            NpcVoice.Sources.Add(NpcAttitude.Themes);
            // Registers a talk deed and the "{peace}" word token, which expands to
            // NpcAttitude.PeaceSaid.
            NpcTalk.Deeds["makepeace"] = NpcAttitude.MakePeace;
            NpcTalk.Words["{peace}"] = (a, p) => NpcAttitude.PeaceSaid;
            NpcActor.Unloaded.Add(NpcLife.Forget);
            NpcVoice.OnBack.Add(NpcLife.Welcome);
            NpcActor.Unloaded.Add(NpcMap.Forget);
            // On removal the actor drops what its worker carries and all its gear. Its bed is then
            // cleared to ZDOID.None and its locker is removed.
            NpcActor.Removed.Add((a) => { if (a.Worker != null) a.Worker.DropCarry(); });
            NpcActor.Removed.Add((a) => { if (a.Gear != null) a.Gear.DropAll(); });
            NpcActor.Removed.Add((a) => NpcResident.SetBed(a.Zdo, ZDOID.None));
            NpcActor.Removed.Add(NpcLocker.Remove);

            StoryModules.People();
            NpcRaven.Wire();
            // Runs after NpcRaven.Wire, and copies each raven word into the definition word set.
            foreach (string w in NpcRaven.Words) NpcDefs.Words.Add(w);

            // Gives 90 for actors whose rescue kind is "astray" and 0 for all others.
            NpcActor.HeardFrom.Add((a) =>
                a.Zdo != null && a.Zdo.GetString(NpcRescue.KKind, "") == "astray" ? 90f : 0f);

            NpcActor.HoverInstead.Add((a) => NpcRescueHits.Died(a)
                ? a.Name + " " + a.Form(Lang.T("(мертвий|мертва)")) : null);
            // For a downed actor, the use-key prompt changes with whether the local player carries
            // healing mead.
            NpcActor.HoverInstead.Add((a) => NpcVitals.IsDown(a)
                ? a.Name + " " + Lang.T("(без тями)") + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                  + (NpcVitals.Mead(Player.m_localPlayer) != null
                        ? Lang.T("Дати медовуху зцілення")
                        : Lang.T("Потрібна медовуха зцілення")) : null);

            // Appends the marker only while the actor has a pending request.
            NpcActor.HoverMarks.Add((a) => NpcRequests.Of(a) != null ? " <color=#ffd15c><b>!</b></color>" : "");
            NpcActor.HoverLines.Add(Guard.Line);
            NpcActor.HoverLines.Add(NpcRescueHits.Line);

            // A dead actor refuses use. A downed one accepts it only when the local player uses it
            // and NpcVitals.Give succeeds. Anything else falls through with null, and the Echo
            // entry added earlier comes first in this list.
            NpcActor.UseInstead.Add((a, p) => NpcRescueHits.Died(a) ? false : (bool?)null);
            NpcActor.UseInstead.Add((a, p) => !NpcVitals.IsDown(a) ? (bool?)null
                              : p != null && p == Player.m_localPlayer && NpcVitals.Give(p, a));

            NpcMind.Watches.Add(Guard.Watch);
            // For residents, a point counts when it is inside the home base or within 8 units on
            // the ground plane. Non-residents get null.
            NpcMind.Watches.Add((a, at) => NpcResident.Is(a)
                ? NpcBase.For(NpcRules.Home(a)).Inside(at)
                  || Utils.DistanceXZ(at, a.transform.position) < 8f : (bool?)null);
            NpcMind.LookOuts.Add(Guard.LookOut);
            // Scales fleeing by 1.3 when the backstory holds that fact, and leaves it at 1
            // otherwise.
            NpcMind.FleeScales.Add((a) =>
                NpcBackstory.Fact(a, "ховається") ? 1.3f : 1f);

            // With "here" the home is the commanding player's position; otherwise it is the
            // actor's own.
            Npcs.Commands["settle"] = (p, who, a, aim) =>
                NpcResident.Settle(who, a.Length > 3 && a[3] == "here"
                    ? p.transform.position : who.transform.position, false);
            Npcs.Commands["unsettle"] = (p, who, a, aim) => NpcResident.Unsettle(who);
            Npcs.Commands["job"] = (p, who, a, aim) =>
                NpcWorker.SetJob(who, a.Length > 3 ? a[3] : "", null);
            Npcs.Commands["chest"] = (p, who, a, aim) =>
                NpcWorker.SetChest(who, aim);
            Npcs.Commands["bed"] = (p, who, a, aim) => NpcResident.GiveBed(who, aim);
            Npcs.Commands["base"] = (p, who, a, aim) =>
            {
                NpcResident r = who.GetComponent<NpcResident>();
                // Answers only for residents; the optional "show" displays the base for 30 before
                // the description is returned.
                if (r == null || !NpcResident.Is(who)) return "Ніде не живе (raven npc settle <хто>).";
                if (a.Length > 3 && a[3] == "show") r.Base.Show(30f);
                return r.Describe();
            };
            Npcs.Commands["whim"] = (p, who, a, aim) =>
            {
                NpcResident r = who.GetComponent<NpcResident>();
                if (r == null || !NpcResident.Is(who)) return "Примхи — у мешканців.";
                return NpcWhims.Force(r, a.Length > 3 ? a[3] : "");
            };
            Npcs.Commands["lever"] = (p, who, a, aim) =>
            {
                // With no argument after the target, the usage line is returned.
                if (a.Length < 4) return "npcflag|npcunflag <назва> · npcvar <назва> <значення|+N|-N> · trait <риса> <значення|+x|-x> · knack <робота|melee|bow> <×|+x|-x> · become <шаблон> · protect · unprotect · nojob|okjob <робота>";
                var rest = new string[a.Length - 3];
                System.Array.Copy(a, 3, rest, 0, rest.Length);
                // Routed through who.Act, so the "lever" action above runs with the verb first.
                // The reply therefore cannot report the outcome, which goes to the log.
                who.Act("lever " + string.Join(" ", rest));
                return "Сказано: " + string.Join(" ", rest) + " (у журналі — що вийшло).";
            };
            Npcs.Commands["vars"] = (p, who, a, aim) => NpcLevers.Describe(who);
            Npcs.Commands["memory"] = (p, who, a, aim) => NpcMemory.Describe(who);
            Npcs.Commands["news"] = (p, who, a, aim) =>
            {
                if (a.Length < 4) return "raven npc news <хто> <подія> [що] — йому й усім з його оселі (напр. boss_moder)";
                NpcNews.Tell(who, a[3], a.Length > 4 ? string.Join(" ", a, 4, a.Length - 4) : "");
                return "Новину сказано.";
            };
            Npcs.Commands["attitude"] = (p, who, a, aim) =>
            {
                float d;
                // A numeric argument sets the attitude toward the calling player with 100 as the
                // second amount. Without one, the current attitudes are described.
                if (a.Length > 3 && float.TryParse(a[3],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out d))
                {
                    NpcAttitude.Tell(who, p.GetPlayerID(), d, 100f);
                    return "Сказано: " + a[3] + " до тебе.";
                }
                return NpcAttitude.Describe(who);
            };
            Npcs.Commands["remember"] = (p, who, a, aim) =>
            {
                if (a.Length < 4)
                    return "raven npc remember <хто> <подія> [що] — про тебе";
                NpcMemory.Tell(who, a[3], p.GetPlayerID(),
                               a.Length > 4 ? string.Join(" ", a, 4, a.Length - 4) : "");
                return "Сказано (у журналі — що запам'ятав).";
            };
            Npcs.Commands["quarrel"] = (p, who, a, aim) =>
            {
                if (a.Length < 4)
                    return "raven npc quarrel <хто> <на кого> [food|place|work|table|raid|pay] — справжня сварка (тест)";
                // Looks among residents of the same heart, skipping the target itself, and matches
                // by Name or Key. The reason defaults to "work".
                foreach (NpcActor s in NpcHeart.Residents(
                            NpcKit.GetRef(who.Zdo, NpcResident.KHeart)))
                    if (s != null && s != who && (s.Name == a[3] || s.Key == a[3]))
                    {
                        NpcAttitude.Quarrel(who, s, a.Length > 4 ? a[4] : "work");
                        return "Сказано (раз на день на пару; у журналі).";
                    }
                return "У цій оселі нема: " + a[3];
            };
            Npcs.Commands["forget"] = (p, who, a, aim) =>
            {
                if (a.Length < 4) return "raven npc forget <хто> <подія> — забуває її про всіх (тест)";
                who.Act("forget " + a[3]);
                return "Сказано (у журналі — що забув).";
            };

            Npcs.Commands["request"] = (p, who, a, aim) => NpcRequests.Force(who);
            Npcs.Commands["chat"] = (p, who, a, aim) =>
            {
                NpcResident r = who.GetComponent<NpcResident>();
                if (r == null || !NpcResident.Is(who)) return "Розмовляють лише мешканці.";
                return NpcChatter.Force(r);
            };
            Npcs.Commands["nav"] = (p, who, a, aim) =>
            {
                string s = NpcNav.Describe(who);
                Npcs.Log(s);
                return s;
            };
            Npcs.Commands["gait"] = (p, who, a, aim) =>
                NpcGait.Force(who, a.Length > 3 ? a[3] : "");
            Npcs.Commands["toil"] = (p, who, a, aim) =>
            {
                NpcToil t = who.GetComponent<NpcToil>();
                if (t == null) return "Ні.";
                return t.Describe();
            };
            Npcs.Commands["pay"] = (p, who, a, aim) =>
            {
                NpcToil t = who.GetComponent<NpcToil>();
                if (t == null) return "Ні.";
                return t.ForcePay();
            };
            Npcs.Commands["gear"] = (p, who, a, aim) =>
            {
                NpcGear g = who.Gear;
                var names = new List<string>();
                if (g != null && g.Cells != null)
                    foreach (ItemDrop.ItemData it in g.Cells.GetAllItems())
                        names.Add(it.m_shared.m_name + (it.m_stack > 1 ? " x" + it.m_stack : ""));
                return "На ньому (* — вдягнуте): " + who.Wearing()
                       + ". У комірках: " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "порожньо") + ".";
            };
            Npcs.Commands["hall"] = (p, who, a, aim) =>
            {
                // Orders travel to the refuge value passed through Npcs.V with the "hall" label.
                who.Order("travel " + Npcs.V(NpcTravel.Refuge) + " hall");
                return "Іде до Дому воронів (поки — до початку світу).";
            };
            Npcs.Commands["hunger"] = (p, who, a, aim) =>
            {
                // Requires an owned actor with a hunger component, otherwise NpcKit.Busy's message
                // or a plain refusal. An optional number sets fullness before the rounded value is
                // reported.
                if (!who.Owned || who.Hunger == null) return NpcKit.Busy(who) ?? "Ні.";
                float v;
                if (a.Length > 3 && float.TryParse(a[3],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)) who.Hunger.SetFull(v);
                return "Ситість " + Mathf.RoundToInt(NpcHunger.Full(who)) + " (" + NpcHunger.Word(who) + ").";
            };
        }
    }
}
