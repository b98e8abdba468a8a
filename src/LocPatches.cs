/*
 * Changes how story pieces behave and writes text reports on dungeons. Three Harmony patches act
 * on fireplaces, doors and repairs: a fire burns or goes out by story state, a locked door stays
 * shut, and a marked piece can't be repaired. LocPreview shows, for this player only, how
 * blueprint pieces near a loc's frame look at a chosen state. Set opens or closes a view, Tick
 * applies it at most once a second, and Off restores every piece it touched. The Unlit set that
 * Tick fills is read by the fireplace postfix. LocRooms answers the rooms console command by
 * writing report files under the blueprint root.
 */
namespace WeldaVex;

using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

//=====================================================================
//  LIGHT — a piece a story state keeps lit burns in every view; a piece
//  a state or the preview keeps unlit does not, even if it would.
//=====================================================================
 [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
 static class LocFirePatch {
     /// <summary>
     /// Runs after the game's own IsBurning. Lit is checked first, so an id in both Lit and an
     /// unlit set still burns. The unlit sets can only turn a true result false; a fire that is
     /// already out stays out.
     /// </summary>
     static void Postfix(Fireplace __instance, ref bool __result) {
         // Instance id is the key that LocState.Lit, LocState.Unlit and LocPreview.Unlit hold; the
         // preview fills its set during Tick.
         int id = __instance.GetInstanceID();
         if(LocState.Lit.Contains(id)) {
             __result = true;
             return;
         }
         if(__result && (LocState.Unlit.Contains(id) || LocPreview.Unlit.Contains(id)))
             __result = false;
     }
 }

 //=====================================================================
 //  LOCKS — a door locked by a story state stays shut and says why.
 //=====================================================================
 [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
 static class LocDoorPatch {
     /// <summary>
     /// Returning false skips Door.Interact and hands back __result instead. Locked yields null
     /// when no story state locks this door, otherwise the text to show.
     /// </summary>
     static bool Prefix(Door __instance, Humanoid character, ref bool __result) {
         string why = LocState.Locked(__instance);
         if(why == null) {
             // Only the local player's own use consults LocDoorView; for anyone else own is null
             // and the game's door logic runs unchanged.
             LocDoorView own = character == Player.m_localPlayer
                                   ? __instance.GetComponent<LocDoorView>() : null;
             // When there is no view, or Open declines, the original Interact runs; otherwise the
             // view handled it and the use counts as done.
             if(own == null || !own.Open()) return true;
             __result = true;
             return false;
         }
         // The reason is shown only when there is a character to show it to; the door stays shut
         // either way.
         if(character != null)
             character.Message(MessageHud.MessageType.Center, Lang.T(why));
         __result = false;
         return false;
     }
 }
 [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
 //A marked piece is not repaired, except by the story author.
 static class LocRepairPatch {
     /// <summary>
     /// Time.time of the last refusal message, so that repeated repair attempts print it at most
     /// once every 2 seconds. It starts at 0, so no message shows in the first 2 seconds of play.
     /// </summary>
     static float _told;
     static bool Prefix(WearNTear __instance, ref bool __result) {
         // Unmarked pieces, and every piece while the story author is working, go on to the game's
         // own Repair.
         if(!BlueprintWearPatch.IsMarked(__instance) || Perches.StoryAuthor) return true;
         if(Player.m_localPlayer != null && Time.time - _told > 2f) {
             _told = Time.time;
             Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                 Lang.T("Цього так не полагодиш: воно належить цьому місцю.")
             );
         }
         // False tells the caller nothing was repaired, and returning false skips the original.
         __result = false;
         return false;
     }
 }

//=====================================================================
//  LocPreview — «Preview» inside a loc's card: show the blueprint's
//  pieces as they are at a chosen word. Preview only touches this
//  player's view, never the world and never the blueprint.
//=====================================================================
 internal static class LocPreview {
     /// <summary>
     /// Records of what the preview hid, keyed by int; LocState.Show adds to it and
     /// LocState.ShowAll undoes it in Off.
     /// </summary>
     static readonly Dictionary<int, List<Component>> _hidden =
         new Dictionary<int, List<Component>>();
     /// <summary>
     /// The same kind of record for lights the preview dimmed, undone by LocState.UndimAll.
     /// </summary>
     static readonly Dictionary<int, List<Component>> _dimmed =
         new Dictionary<int, List<Component>>();
  //the engine ids the preview keeps unlit, asked by the
  //  Fireplace.IsBurning postfix
     internal static readonly HashSet<int> Unlit = new HashSet<int>();
  //pieces this view tinted
     static readonly HashSet<ZNetView> _tinted = new HashSet<ZNetView>();
  //pieces whose damage look this view drew
     static readonly HashSet<WearNTear> _drawn = new HashSet<WearNTear>();
  //the layer of every nearby piece, by engine id
     static readonly Dictionary<int, string> _layer = new Dictionary<int, string>();
     /// <summary>
     /// Starts at -1 so that the first Tick always rebuilds the layer cache.
     /// </summary>
     static int _layerVersion = -1;    //the LocParts.Version it was made at
     static readonly string NotHere    //in no blueprint at all
         = new string('-', 2);
     /// <summary>
     /// Earliest Time.time of the next Tick pass; Set puts it to 0 so a changed view is applied on
     /// the very next call.
     /// </summary>
     static float _next;
     /// <summary>
     /// State 0 means no preview; Sub is the step within State and is always 0 while State is 0.
     /// </summary>
     internal static int State { get; private set; }
     internal static int Sub { get; private set; }
   internal static Loc Of { get; private set; }

     /// <summary>
     /// Moves the open loc to state s with Sub reset to 0; with no loc open it does nothing and
     /// returns an empty message.
     /// </summary>
     internal static string Set(int s) {
         return Of == null ? ""
                           : Set(Of, s, 0);
     }
     /// <summary>
     /// Applies the current State and Sub again and returns the same message, for example to redraw
     /// after pieces changed.
     /// </summary>
     internal static string Again() {
         return Of == null ? "" : Set(Of, State, Sub);
     }
     internal static string Set(Loc l, int s, int sub = 0) {
         // Opening a different loc first restores every piece of the old view and drops the layer
         // cache, whose entries were worked out against the old loc's id.
         if(!ReferenceEquals(l, Of) && Of != null) {
      //a new view opens: the old one mustn't linger
             State = 0; Sub = 0; Off();
             _layer.Clear();
         }
         Of = l;
         Vector3 pos; Quaternion rot;
      //the blueprint must be alive in this world
         if(s != 0 && !BlueprintFrame.Get(l.Id, out pos, out rot))
             return "Спершу рамка «" + l.Title
                  + "» у цьому світі (збережи або «знайти рамку»).";
         // State and Sub packed into one number to spot a change, e.g. State 2, Sub 3 gives 203.
         int was = State * 100 + Sub;
         // State is held within the loc's range, e.g. s = 9 with Last = 4 gives 4, and -1 gives 0;
         // Sub is likewise held within the subs of that state.
         State = Mathf.Clamp(s, 0, l.Last);
         Sub   = State == 0 ? 0 : Mathf.Clamp(sub, 0, l.SubsOf(State));
          // Smoke within 60 m of the frame is cleared only when the view really changed, not when
          // the same state is set again.
          if(was != State * 100 + Sub && BlueprintFrame.Get(l.Id, out pos, out rot))
             LocState.ClearSmoke(pos, 60f);
         if(State == 0) Off(); else _next = 0f;
         return State != 0
             ? "Перегляд: «" + l.Title + "» як «" + l.WordOf(State, Sub)
               + "» (лише в тебе, у світі нічого не змінено)."
             : "Перегляд вимкнено: «" + l.Title + "» така, як є.";
     }
     /// <summary>
     /// Runs at most once a second while a view is open. If the loc or its frame is gone the view
     /// is switched off, and otherwise every piece within 60 m of the frame is shown, hidden,
     /// dimmed, tinted and drawn for the chosen state.
     /// </summary>
     internal static void Tick() {
         if(State == 0 || Time.time < _next) return;
         _next = Time.time + 1f;
         Vector3 p; Quaternion r;
         if(Of == null || !BlueprintFrame.Get(Of.Id, out p, out r)) { Set(0); return; }
         // Worked out once per pass and used for both the lights and the damage look of every
         // piece.
         bool ruined = LocState.Ruined(Of, State);
         // The cache is dropped when LocParts changes version, or once it holds more than 50000
         // ids, so that it can't grow without end.
         if(_layerVersion != LocParts.Version || _layer.Count > 50000) {
             _layerVersion = LocParts.Version;
             _layer.Clear();
         }
         foreach(var piece in Blueprint.Around(p,60f)) {
             var nv = piece.GetComponent<ZNetView>();
             // Pieces whose ZDO carries a non-empty value under this key are left alone by the
             // preview.
             if(nv.GetZDO().GetString("RavenWatch_bpOf") != "") continue;
             int id = nv.GetInstanceID();
             string kind;
             // A piece's layer is worked out once and then cached. It counts only if
             // LocParts.Place finds it and it belongs to this loc; every other piece is cached as
             // NotHere and skipped on later passes.
             if(!_layer.TryGetValue(id, out kind))
                 _layer[id] = kind = LocParts.Place(nv, out var at, out var nowAt)
                                    && at == Of.Id
                           ? LocParts.LayerAt(at, Utils.GetPrefabName(piece.gameObject), nowAt)
                           : NotHere;
             if(ReferenceEquals(kind, NotHere)) continue;
             // Whether this layer exists at State and Sub; hiding, dimming and tinting below are
             // all decided by it.
             bool was = LocState.Shows(kind, State, Sub);
             LocState.Show(_hidden, nv, was);
             LocState.Lights(_dimmed, Unlit, nv, was, ruined, Of, State, Sub);
             if(was && LocState.Tint(Of, nv)) _tinted.Add(nv);
             // Only shown pieces that can take damage get a damage look; each one is remembered so
             // that Off can redraw it.
             var wnt = was ? piece.GetComponent<WearNTear>() : null;
             if(wnt == null) continue;
             _drawn.Add(wnt);
             // A ruined state draws the piece at a tenth of full health, any other state at full
             // health.
             LocState.Draw(wnt, ruined ? 0.1f : 1f);
         }
     }
 //A piece made while a view is open is shown again.
  internal static void StandMade(ZNetView nv) {
      // Only pieces the preview already holds in its hidden record, by instance id, are passed on;
      // all others are left for the next Tick.
      if(_hidden.ContainsKey(nv.GetInstanceID() ))
          LocState.Show(_hidden,nv,false);
  }
     /// <summary>
     /// Undoes every change this view made (hidden, dimmed, unlit, tinted, drawn) and empties each
     /// record, so a later view starts clean.
     /// </summary>
     static void Off() {
         LocState.ShowAll(_hidden);
         LocState.UndimAll(_dimmed);
         Unlit.Clear();
         foreach(var nv in _tinted) LocState.Untint(nv);
         _tinted.Clear();
         foreach(var wnt in _drawn) {
             // A piece destroyed while the view was open is skipped.
             if(wnt == null) continue;
             var nv = wnt.GetComponent<ZNetView>();
             // Redraws the real damage from the synced health, e.g. 400 of an m_health of 1000
             // draws at 0.4; the piece's own m_health is the fallback when the ZDO has no value.
             if(nv != null && nv.IsValid())
                 LocState.Draw(wnt,
                     nv.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health)
                     / wnt.m_health);
         }
         _drawn.Clear();
     }
 }

//=====================================================================
//  LocRooms — «raven story rooms» reports the dungeons loaded around the
//  player; «raven story rooms kinds <theme>» reports the rooms of one
//  theme as DungeonDB holds them. It writes only into the story data
//  root: nothing touches the world or the room pools.
//=====================================================================
 static class LocRooms {
     /// <summary>
     /// Margin in metres added on every side of a room's box when deciding which room a thing lies
     /// in.
     /// </summary>
     const float InRoom = 0.5f;
     /// <summary>
     /// Two ways out closer than this many metres are taken as joined.
     /// </summary>
     const float Joined = 0.1f;
     /// <summary>
     /// Smallest width of the box searched around a dungeon, whatever its zone size.
     /// </summary>
     const float BoxOf = 64f;
     static string Dir { get { return System.IO.Path.Combine(Blueprint.Root, "rooms"); } }
     /// <summary>
     /// Example: 12.345 becomes 123.45, rounds to 123 and prints as "12.3"; 5.0 prints as "5";
     /// -0.04 rounds to -0 and prints as "0".
     /// </summary>
     static string F(float v) {
         //round to the tenth and print shortest
         float r=Mathf.Round(v*10f)/10f;
         if(r==0f) r=0f;              //-0 is 0
         return r.ToString("0.#",CultureInfo.InvariantCulture);
     }
     static string V(Vector3 v) { return F(v.x)+" "+F(v.y)+" "+F(v.z); }
     //degrees of yaw, 0..359
     static string Deg(float yaw) {
         // Repeat brings any angle into 0..360, e.g. -90 gives 270; 359.6 rounds up to 360, which
         // is printed as 0.
         int d=Mathf.RoundToInt(Mathf.Repeat(yaw,360f));
         return (d==360?0:d).ToString(CultureInfo.InvariantCulture);
     }
     //one thing placed in a room: its prefab, what it is, and its place
     //  in the room's own measure
     sealed class Thing {
         public string Prefab;
         public string Is;
         public Vector3 At;
     }
     /// <summary>
     /// a[2] picks the subcommand and a[3] the theme. Any exception is written in full to the story
     /// log, and the command answers with its message alone.
     /// </summary>
     internal static string Cmd(Player p,string[] a) {
         if(!Blueprint.On)
             return "rooms: the author's folder is not there ("
                    +Blueprint.Root+")";
         string sub=a.Length>2?a[2].ToLowerInvariant():"";
         try {
             if(sub=="kinds") return Kinds(a.Length>3?a[3]:"");
             if(sub!="") return "raven story rooms · raven story rooms kinds [theme]";
             return Loaded(p);
         } catch(System.Exception e) {
             Story.Log("rooms: "+e);
             return "rooms: "+e.Message+" (the whole of it is in the log)";
         }
     }
     /// <summary>
     /// Example: "my world_loaded" is saved as "my_world_loaded.txt" in the rooms folder. An
     /// existing file of that name is overwritten, in UTF-8 without a byte-order mark.
     /// </summary>
     static string Save(string name,System.Text.StringBuilder sb) {
         Directory.CreateDirectory(Dir);
         //only letters, digits, '_' and '-' go into the file name
         var clean=new System.Text.StringBuilder();
         foreach(char c in name)
             clean.Append(char.IsLetterOrDigit(c)||c=='_'||c=='-'?c:'_');
         string file=Path.Combine(Dir,clean+".txt");
         File.WriteAllText(file,sb.ToString(),new System.Text.UTF8Encoding(false));
         return file;
     }
     /// <summary>
     /// The flags are checked in this order, so a room marked both entrance and endcap reports
     /// entrance.
     /// </summary>
     static string KindOf(Room r) {
         if(r.m_entrance)   return "entrance";
         if(r.m_endCap)     return "endcap";
         if(r.m_divider)    return "divider";
         return "room";
     }
     /// <summary>
     /// Reports every loaded dungeon generator, nearest first. All network views are gathered once
     /// and shared by every dungeon's section, and the answer names each dungeon with its room
     /// count and print, followed by the saved file's path.
     /// </summary>
     static string Loaded(Player p) {
         var gens=UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None);
         if(gens.Length==0) return "rooms: no dungeon is loaded here "
                                   +"(stand at a crypt's door or inside it)";
         Vector3 me=p.transform.position;
         System.Array.Sort(gens,(x,y) =>
             Vector3.Distance(x.transform.position,me).CompareTo(
             Vector3.Distance(y.transform.position,me)));
         var views=UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
         string world=ZNet.instance!=null?ZNet.instance.GetWorldName():"world";
         var all=new System.Text.StringBuilder();
         var line=new System.Text.StringBuilder();
         all.Append("# raven story rooms — world «").Append(world)
            .Append("», seed ")
            .Append(WorldGenerator.instance==null?"?"
                :WorldGenerator.instance.GetSeed()
                    .ToString(CultureInfo.InvariantCulture))
            .Append("; what each head line means: src/LocRooms.cs\n");
         foreach(var g in gens) {
             string print; int rooms;
             One(g,me,views,all,out print,out rooms);
             line.Append(line.Length>0?"; ":"")
                 .Append(Utils.GetPrefabName(g.gameObject))
                 .Append(' ').Append(rooms).Append(" rooms, print ")
                 .Append(print);
         }
         return "rooms: "+line+" → "
                +Save(world+"_loaded",all);
     }
     /// <summary>
     /// Writes one dungeon's section: where it stands, its settings, the reckoned seed, every room
     /// with its ways and things, the things that lie in no room, and the layout print. count and
     /// print go back to the summary line.
     /// </summary>
     static void One(DungeonGenerator g,Vector3 me,ZNetView[] views,
                     System.Text.StringBuilder sb,
                     out string print,out int count) {
         var t=g.transform;
         var rooms=g.GetComponentsInChildren<Room>();
         count=rooms.Length;
         var zone=ZoneSystem.GetZone(t.position);
         var center=ZoneSystem.GetZonePos(zone);
         var where=Location.GetZoneLocation(t.position);
         sb.Append("\n[dungeon ").Append(Utils.GetPrefabName(g.gameObject)).Append("]\n");
         sb.Append("at: ").Append(V(t.position))
           .Append(" in the world, ")
           .Append(Mathf.RoundToInt(Vector3.Distance(t.position,me)))
           .Append(" m from you; location ")
           .Append(where!=null?Utils.GetPrefabName(where.gameObject):"none found")
           .Append('\n');
         sb.Append("themes: ").Append(g.m_themes)
           .Append("; built as ").Append(g.m_algorithm).Append('\n');
         //the seed reckoned for this spot from the world seed, the zone
         //  and the position
         var zi=zone.ToVector2i();
         // Example: seed 100, zone (1, 2), position (10.7, 5, -3.2): 100 + 4271 - 14374 - 42710 +
         // 45935 + 6402 = -376. The int casts cut toward zero, so -3.2 counts as -3, and the sum
         // wraps on overflow.
         int seed=(WorldGenerator.instance!=null
                       ?WorldGenerator.instance.GetSeed():0)
               +zi.x*4271+zi.y*-7187
               +(int)t.position.x*-4271+(int)t.position.y*9187
               +(int)t.position.z*-2134;
         sb.Append("seed: ")
           .Append(seed.ToString(CultureInfo.InvariantCulture))
           .Append("   (reckoned as the game does for this spot; a forced "
                   +"seed is not kept anywhere)\n");
         sb.Append("asked: rooms ").Append(g.m_minRooms).Append(" … ")
           .Append(g.m_maxRooms).Append("; needed ")
           .Append(g.m_minRequiredRooms).Append(" of [")
           .Append(string.Join(", ",g.m_requiredRooms!=null
                                       ?g.m_requiredRooms.ToArray():new string[0]))
           .Append("]; a door at a way through: chance ")
           .Append(F(g.m_doorChance)).Append('\n');
         sb.Append("stands: turned ").Append(Deg(t.eulerAngles.y)).Append("°, ")
           .Append(F(t.position.x-center.x)).Append(" east and ")
           .Append(F(t.position.z-center.z)).Append(" north of its zone's centre; "
                   +"the box ").Append(V(g.m_zoneSize)).Append('\n');
         sb.Append("things drawn: by the room's place in ")
           .Append(g.m_useCustomInteriorTransform?"the dungeon":"the world")
           .Append(g.m_addBaseSeedToRandomSpawn?", and by the dungeon's seed":"")
           .Append('\n');
         //every way out of every room, and the room it belongs to
         var ways=new System.Collections.Generic.List<RoomConnection>();
         var which=new System.Collections.Generic.List<int>();
         for(int i=0;i<rooms.Length;i++)
             foreach(var c in rooms[i].GetConnections()) {
                 ways.Add(c); which.Add(i);
             }
         //every placed thing, per room; what lies in no room is counted
         //  by prefab
         var hanging=new System.Collections.Generic.List<Thing>[rooms.Length];
         var lost=new System.Collections.Generic.Dictionary<string,int>();
         // Half the search box: half of the larger of 64 and the zone's width, plus 8 m; a 64 m
         // zone gives 40 m and a 100 m zone gives 58 m.
         float boxRes=Mathf.Max(BoxOf,
             Mathf.Max(g.m_zoneSize.x,g.m_zoneSize.z))*0.5f+8f;
         foreach(var v in views) {
             // Views with no ZDO, and the generator itself, are not things of the dungeon.
             if(v==null||v.GetZDO()==null||v.gameObject==g.gameObject)
                 continue;
             var pos=v.transform.position;
             if(Mathf.Abs(pos.x-center.x)>boxRes||Mathf.Abs(pos.z-center.z)>boxRes
                ||Mathf.Abs(pos.y-t.position.y)>boxRes) continue;
            //creatures and players are no things of a room
             if(v.GetComponent<Character>()!=null)
                 continue;
             // Story pieces are left out: those marked as the author's or the base's, and those
             // whose hand mark starts with the base followed by "~".
             if(v.GetZDO().GetString("RavenWatch_bpOf")==Story.Author
                ||v.GetZDO().GetString("RavenWatch_bpOf")==Story.Base
                ||(v.GetZDO().GetString("RavenWatch_bpHand")??"")
                        .StartsWith(Story.Base+"~"))
                 continue;
             int into=-1;
             // The first room whose box, widened by InRoom, holds the point wins, so a thing in
             // two overlapping rooms goes to the lower index; e.g. a room 8 m wide takes points up
             // to 4.5 m from its centre.
             for(int n=0;n<rooms.Length&&into<0;n++) {
                 var lv=rooms[n].transform.InverseTransformPoint(pos);
                 var s=rooms[n].m_size;
                 if(Mathf.Abs(lv.x)<=s.x*0.5f+InRoom
                    &&Mathf.Abs(lv.y)<=s.y*0.5f+InRoom
                    &&Mathf.Abs(lv.z)<=s.z*0.5f+InRoom) into=n;
             }
             string name=Utils.GetPrefabName(v.gameObject);
             if(into<0) {
                 // Things outside every room are only counted per prefab, not placed.
                 lost[name]=lost.TryGetValue(name,out var nn)?nn+1:1;
                 continue;
             }
             if(hanging[into]==null) hanging[into]=new System.Collections.Generic.List<Thing>();
             hanging[into].Add(new Thing{
                 Prefab=name, Is=IsWhat(v),
                 At=rooms[into].transform.InverseTransformPoint(pos) });
         }
      //every room's prefab name, place and turn, one line each: the
      //  sorted lines make the print
         var each=new System.Collections.Generic.List<string>();
         sb.Append("rooms: ").Append(rooms.Length)
           .Append("   (place and turn in the dungeon's own measure; a "
                   +"thing's place in its room's)\n");
         for(int n=0;n<rooms.Length;n++) {
             var rm=rooms[n];
             string pn=Utils.GetPrefabName(rm.gameObject);
             // Place and turn are taken relative to the generator's transform, so the same layout
             // prints the same wherever the dungeon stands.
             string at=V(t.InverseTransformPoint(rm.transform.position));
             string turn=Deg(rm.transform.eulerAngles.y-t.eulerAngles.y);
             each.Add(pn+"|"+at+"|"+turn);
             sb.Append("  ").Append(n).Append(' ').Append(pn)
               .Append("  ").Append(KindOf(rm))
               .Append("  at ").Append(at)
               .Append("  turned ").Append(turn)
               .Append("°  size ").Append(rm.m_size.x).Append('x')
               .Append(rm.m_size.y).Append('x').Append(rm.m_size.z).Append('\n');
           var ow=new System.Text.StringBuilder();
           for(int w=0;w<ways.Count;w++) {
            if(which[w]!=n) continue;
            //its partner: another room's way at the same spot
            int other=-1;
            // The partner is the first way of another room within Joined of this one; the room's
            // own ways are never taken, and a way with no partner reads "nothing".
            for(int b=0;b<ways.Count&&other<0;b++)
                if(which[b]!=n&&Vector3.Distance(ways[w].transform.position,
                                                  ways[b].transform.position)
                                  <Joined) other=which[b];
            ow.Append(ow.Length>0?", ":"")
              .Append(ways[w].m_type.Length>0?ways[w].m_type:"way")
              .Append(ways[w].m_entrance?" (the way in)":"")
              .Append(other>=0?" → "+other:" → nothing")
              .Append(" at ")
              .Append(V(rm.transform.InverseTransformPoint(
                        ways[w].transform.position)));
           }
           if(ow.Length>0)
               sb.Append("      ways: ").Append(ow).Append('\n');
           // Counts the room's own network objects, inactive ones included, for comparison with
           // what was actually found there.
           int made=rm.GetComponentsInChildren<ZNetView>(true).Length;
           var here=hanging[n];
           sb.Append("      things: ").Append(here!=null?here.Count:0)
             .Append(" there, ").Append(made).Append(" made for it\n");
           if(here!=null) {
               // Sorted by prefab name with ordinal order, so the report is the same from run to
               // run.
               here.Sort((x,y) => string.CompareOrdinal(x.Prefab,y.Prefab));
               foreach(var th in here)
                   sb.Append("        ").Append(th.Prefab)
                     .Append(th.Is.Length>0
                         ?" ("+th.Is+")":"")
                     .Append(" at ").Append(V(th.At)).Append('\n');
           }
         }
         if(lost.Count>0) {
             var o=new System.Collections.Generic.List<string>();
             foreach(var kv in lost)
                 o.Add(kv.Key+(kv.Value>1?" ×"+kv.Value:""));
             o.Sort(System.StringComparer.Ordinal);
             sb.Append("in no room (within the box): ")
               .Append(string.Join(", ",o.ToArray())).Append('\n');
         }
         each.Sort(System.StringComparer.Ordinal);
         var sb3=new System.Text.StringBuilder();
         foreach(var pcs in each) { if(sb3.Length>0) sb3.Append('\n'); sb3.Append(pcs); }
         // The room lines are sorted before they are joined, so the order in which rooms were
         // found does not change the print; the stable hash is printed as 8 hex digits, e.g. -1
         // gives "ffffffff".
         print=sb3.ToString().GetStableHashCode().ToString("x8",
                       CultureInfo.InvariantCulture);
         sb.Append("print: ").Append(print)
           .Append("   (of every room's name, place and turn: the same "
                   +"print in two worlds, the same layout)\n");
     }
     //What a placed thing is: chest, spawner, door, something to pick,
     //  an item or a fire; anything else says nothing.
     static string IsWhat(ZNetView v) {
         // Checked in this order, so an object that is both a chest and a door reads "chest".
         if(v.GetComponent<Container>()!=null) return "chest";
         var cs=v.GetComponent<CreatureSpawner>();
         if(cs!=null)
             return "spawns "+(cs.m_creaturePrefab!=null
                                   ?cs.m_creaturePrefab.name:"?")
                 +(cs.m_respawnTimeMinuts>0?", again after "
                     +F(cs.m_respawnTimeMinuts)+" min":", once");
         var sa=v.GetComponent<SpawnArea>();
         if(sa!=null) {
             var names=new System.Collections.Generic.List<string>();
             foreach(var d in sa.m_prefabs)
                 if(d!=null&&d.m_prefab!=null) names.Add(d.m_prefab.name);
             return "spawner of "+string.Join(", ",names.ToArray());
         }
         if(v.GetComponent<Door>()!=null) return "door";
         if(v.GetComponent<Pickable>()!=null||v.GetComponent<PickableItem>()!=null) return "to pick";
         if(v.GetComponent<ItemDrop>()!=null) return "item";
         if(v.GetComponent<Fireplace>()!=null) return "fire";
         return "";
     }
     //One theme's rooms, read off DungeonDB
     static string Kinds(string theme) {
         if(DungeonDB.instance==null)
             return "rooms: no DungeonDB (not in a world?)";
         var all=DungeonDB.GetRooms();
         // With no theme given, counts rooms per theme flag, skipping the zero value; a room with
         // several theme bits is counted under each, while the total counts it once.
         if(theme.Length==0) {
      //What is there to have: the themes, and how many rooms each
             var have=new System.Text.StringBuilder(
                 "rooms: "+all.Count+" kinds —");
             foreach(Room.Theme th in System.Enum.GetValues(typeof(Room.Theme))) {
                 if(th==0) continue;
                 int n=0;
                 foreach(var rd in all)
                     if((rd.m_theme&th)!=0) n++;
                 if(n>0) have.Append(' ').Append(th).Append(' ').Append(n)
                          .Append(',');
             }
             return have.ToString().TrimEnd(',')
                    +"   (raven story rooms kinds <theme>)";
         }
         Room.Theme want=0;
         // Matching ignores case, so "crypt" finds a theme named Crypt; with no match want stays 0
         // and the valid names are listed.
         foreach(Room.Theme th in System.Enum.GetValues(typeof(Room.Theme)))
             if(System.String.Equals(th.ToString(),theme,
                                     System.StringComparison.OrdinalIgnoreCase))
                 want=th;
         if(want==0) return "rooms: no theme «"+theme+"» ("+System.String.Join(", ",System.Enum.GetNames(typeof(Room.Theme)))+")";
         var sb=new System.Text.StringBuilder(
             "# raven story rooms kinds "
             +want+" — the rooms as the game made them; "
             +"what each line means: src/LocRooms.cs\n");
         int kinds=0;
         foreach(var rd in all) {
             if((rd.m_theme&want)==0) continue;
             kinds++;
             // Load and Release are paired through finally, so a room whose report throws is still
             // released.
             rd.m_prefab.Load();          //loaded for the report alone
             try { Kind(rd,sb); } finally { rd.m_prefab.Release(); }
         }
         if(kinds==0) return "rooms: the theme "+want+" has no rooms";
         return "rooms: "+kinds+" kinds of "+want+" → "
                +Save("kinds_"+want,sb);
     }
     /// <summary>
     /// Writes one room kind: its header line, then every way out and every thing it sets up, with
     /// places measured from the room's own transform.
     /// </summary>
     static void Kind(DungeonDB.RoomData rd,System.Text.StringBuilder sb) {
         var r=rd.RoomInPrefab;
         if(r==null) { sb.Append("\n[room ").Append(rd.m_prefab.Name)
                        .Append("]   not loaded\n"); return; }
         sb.Append("\n[room ").Append(rd.m_prefab.Name).Append("]  ")
           .Append(KindOf(r))
           .Append(rd.m_enabled?"":"  OFF")
           .Append("  size ").Append(r.m_size.x).Append('x')
           .Append(r.m_size.y).Append('x').Append(r.m_size.z)
           .Append("  themes ").Append(rd.m_theme)
           .Append("  weight ").Append(F(r.m_weight))
           .Append(r.m_minPlaceOrder>0
               ?"  not before the "+r.m_minPlaceOrder+"th from the way in"
               :"")
           .Append(r.m_endCap?"  endcap first "+r.m_endCapPrio:"")
           .Append('\n');
         var mine=r.transform;
         foreach(var c in r.GetComponentsInChildren<RoomConnection>(true)) {
             sb.Append("  way: ")
               .Append(c.m_type.Length>0?c.m_type:"-")
               .Append(c.m_entrance?" (the way in)":"")
               .Append(c.m_allowDoor?"":" no door")
               .Append(" at ").Append(V(mine.InverseTransformPoint(c.transform.position)))
               .Append(" facing ").Append(
                 Deg(c.transform.eulerAngles.y-mine.eulerAngles.y))
               .Append("°")
               .Append(c.gameObject.activeInHierarchy?"":" OFF")
               .Append('\n');
         }
         //every thing the room sets up, in its own measure
         foreach(var v in r.GetComponentsInChildren<ZNetView>(true)) {
      //the chance it is spawned at all: every enabled RandomSpawn above it
             float odds=1f;
             // The chance is the product of every enabled RandomSpawn from the thing up to the
             // room, the room's own excluded. Example: 50 and 40 give 0.5 × 0.4 = 0.2, printed as
             // "chance 20%"; values over 100 count as certain.
             for(var b=v.transform;b!=null&&b!=mine;b=b.parent) {
                 var rs=b.GetComponent<RandomSpawn>();
                 if(rs!=null&&rs.enabled)
                     odds*=Mathf.Clamp01(rs.m_chanceToSpawn/100f);
             }
             string what=IsWhat(v);
             sb.Append("  thing: ").Append(Utils.GetPrefabName(v.gameObject))
               .Append(what.Length>0?" ("+what+")":"")
               .Append(" at ").Append(V(mine.InverseTransformPoint(v.transform.position)))
               .Append(odds<1f?"  chance "+Mathf.RoundToInt(odds*100f)+"%":"")
               .Append(v.gameObject.activeSelf?"":" OFF")
               .Append('\n');
         }
     }
 }
