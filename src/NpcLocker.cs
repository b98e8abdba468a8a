/*
 * Keeps a worker's per-person values on a separate persistent locker ZDO that the person's own ZDO
 * points to under KLocker, while the locker carries its person's mark under KOf. Readers such as
 * Text, Num and Vec look at the person's ZDO first. A stored sentinel (Gone, NaN, MinValue or a
 * NaN vector) means "look in the locker", which Here finds through a small cache. Writers (Put) go
 * through Into, which finds or creates the locker and takes ownership, write there, then Off
 * stamps the sentinel on the person. Migrate moves older values over in bulk; Check and Adopt
 * recover from a locker that cannot be found, Keep drags it along after the person and Remove
 * destroys it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeldaVex
{
  // A worker's own values, kept out from under it: its lines, its goals, its standing and the like live in a locker ZDO next to it, so its own ZDO stays light on the net.
  internal static class NpcLocker
  {
    /// <summary>
    /// Name of the locker GameObject; its stable hash is the ZDO prefab hash, and Adopt uses the
    /// name to ask the census for every locker.
    /// </summary>
    internal const string Prefab = "RavenWatch_npc_locker";

    // How far the person may walk off before its locker is moved after it.
    private const float Follow = 24f;

    /// <summary>
    /// Type tag per value in Lives; Holds, Off and Move switch on it to pick the getter, the setter
    /// and the sentinel that means "not here".
    /// </summary>
    internal enum Kind
    {
      Text = 0,
      Num = 1,
      Int = 2,
      Long = 3,
      Vec = 4,
    }

    /// <summary>
    /// Key on the person's ZDO for the reference to its locker; Here reads it back as a string and
    /// resolves it.
    /// </summary>
    internal static readonly int KLocker = StringExtensionMethods.GetStableHashCode("RavenWatch_npcLocker");
    private static readonly int Hash = StringExtensionMethods.GetStableHashCode(Prefab);
    /// <summary>
    /// Key on the locker holding the long mark of the person it belongs to; 0 means unclaimed,
    /// which Adopt treats as free to take.
    /// </summary>
    internal static readonly int KOf = StringExtensionMethods.GetStableHashCode("RavenWatch_lockerOf");

    /// <summary>
    /// Text keys that Empty checks alongside Lives; a locker with any of these non-blank is not
    /// empty. Only the first three are moved by Migrate.
    /// </summary>
    private static readonly int[] Texts = { ZDOVars.s_items, NpcWorker.KCarry, NpcRequests.KRequest, NpcRequests.KBrought, NpcMemory.KMemory, NpcAttitude.KAttitude, NpcAttitude.KQuarrel, NpcThreads.KThreads, NpcThreads.KGiven, NpcGoals.KGoal, NpcGoals.KGoalNext, NpcGoals.KGoalDone, NpcPromises.KPromise, NpcTasks.KTask, NpcTasks.KTaskSeen, NpcArcs.KArc, NpcToil.KCraft };

    private const string Gone = "\u0001"; // a text value that now lives in the locker
    /// <summary>
    /// Cache from person uid to the locker ref text it last had and the id resolved from it, so
    /// Here resolves again only when the text changes.
    /// </summary>
    private static readonly Dictionary<ZDOID, KeyValuePair<string, ZDOID>> _here = new Dictionary<ZDOID, KeyValuePair<string, ZDOID>>();

    /// <summary>
    /// Time.time at which Check first found a person's locker missing; cleared once it turns up or
    /// is let go.
    /// </summary>
    private static readonly Dictionary<NpcActor, float> Missing = new Dictionary<NpcActor, float>();
    /// <summary>
    /// Filled on first use of Lives.
    /// </summary>
    private static Dictionary<int, NpcLocker.Kind> _lives;
    /// <summary>
    /// Sentinel for vectors; only its x is tested, so any vector with a NaN x reads as absent.
    /// </summary>
    private static readonly Vector3 NoVec = new Vector3(float.NaN, float.NaN, float.NaN);

    /// <summary>
    /// Makes a bare GameObject under holder with only a persistent ZNetView; it carries no other
    /// components.
    /// </summary>
    internal static GameObject Build(Transform holder)
    {
      GameObject gameObject = new GameObject(Prefab);
      gameObject.transform.SetParent(holder, false);
      ZNetView zNetView = gameObject.AddComponent<ZNetView>();
      zNetView.m_persistent = true;
      return gameObject;
    }

    /// <summary>
    /// Never makes a second locker: if the person has a KLocker ref at all, the ZDO it points to is
    /// returned, or null when the id is None or not loaded. A new locker is made only when create
    /// is set and this side owns the person.
    /// </summary>
    internal static ZDO Of(NpcActor a, bool create)
    {
      ZDO person = ((a != null) ? a.Zdo : null);
      if (person == null || ZDOMan.instance == null)
      {
        return null;
      }
      ZDOID id;
      // A ref that no longer resolves still stops creation here; Check is what lets it go after a
      // wait.
      if (NpcKit.HasRef(person, NpcLocker.KLocker))
      {
        id = NpcKit.GetRef(person, NpcLocker.KLocker);
        if (!id.IsNone())
        {
          return ZDOMan.instance.GetZDO(id);
        }
        return null;
      }
      if (!create || !a.Owned)
      {
        return null;
      }
      // Placed where the person stands; Keep moves it later once the two drift Follow apart.
      ZDO locker = ZDOMan.instance.CreateNewZDO(a.transform.position, NpcLocker.Hash);
      locker.Persistent = true;
      locker.SetPrefab(NpcLocker.Hash);
      NpcKit.Mark(locker);
      // The locker is tied both ways: it holds the person's mark under KOf, the person holds its
      // id under KLocker.
      locker.Set(NpcLocker.KOf, NpcKit.Mark(person));
      NpcKit.SetRef(person, NpcLocker.KLocker, locker.m_uid);
      NpcCensus.Added(locker);
      return locker;
    }

    /// <summary>
    /// False only when a ref exists but its ZDO is not loaded; a person with no locker yet is
    /// ready, since nothing needs waiting on.
    /// </summary>
    internal static bool Ready(NpcActor a)
    {
      if (NpcLocker.Has(a))
      {
        if (ZDOMan.instance == null || ZDOMan.instance.GetZDO(NpcKit.GetRef(a.Zdo, NpcLocker.KLocker)) == null)
        {
          return false;
        }
      }
      return true;
    }

    internal static bool Has(NpcActor a)
    {
      return a != null && a.Zdo != null && NpcKit.HasRef(a.Zdo, NpcLocker.KLocker);
    }

    /// <summary>
    /// "" when there is no locker ref, null when there is one but it is not loaded, so callers can
    /// tell "nothing stored" from "not known yet".
    /// </summary>
    internal static string Get(NpcActor a, int key)
    {
      if (!NpcLocker.Has(a))
      {
        return "";
      }
      ZDO locker = NpcLocker.Of(a, create: false);
      if (locker == null)
      {
        return null;
      }
      return locker.GetString(key, "");
    }

    /// <summary>
    /// Creates a locker only for a non-empty value. True when written; false when it could not be,
    /// e.g. the locker is not loaded or this side cannot create it. Migrate relies on false to
    /// leave the value on the person.
    /// </summary>
    internal static bool Set(NpcActor a, int key, string value)
    {
      ZDO locker = NpcLocker.Of(a, !string.IsNullOrEmpty(value));
      if (locker != null)
      {
        if (!locker.IsOwner())
        {
          locker.SetOwner(ZDOMan.GetSessionID());
        }
        // Skips the write when the value is unchanged, so nothing new is sent.
        if (locker.GetString(key, "") != value)
        {
          locker.Set(key, value);
        }
        return true;
      }
      if (string.IsNullOrEmpty(value))
      {
        // Clearing with no locker counts as done only if there is no ref; a ref to an unloaded
        // locker means the old value may still be there.
        return !NpcLocker.Has(a);
      }
      return false;
    }

    /// <summary>
    /// Runs only on the server for an owned person with a locker ref. A ref that stays unresolved
    /// for 30 s of Time.time is dropped and Adopt is tried, e.g. first missed at 100, still waiting
    /// at 115, let go at 130 or later.
    /// </summary>
    internal static void Check(NpcActor a)
    {
      if (a == null || !a.Owned || !NpcLocker.Has(a) || ZNet.instance == null || !ZNet.instance.IsServer())
      {
        return;
      }
      if (NpcLocker.Of(a, create: false) != null)
      {
        Missing.Remove(a);
        return;
      }
      float since;
      // First miss only starts the clock.
      if (!NpcLocker.Missing.TryGetValue(a, out since))
      {
        NpcLocker.Missing[a] = Time.time;
        return;
      }
      if (Time.time - since < 30f)
      {
        return;
      }
      Missing.Remove(a);
      Npcs.Log(a.Id + ": its locker " + a.Zdo.GetString(NpcLocker.KLocker, "") + " is not found (the server has no such ZDO) — let go of");
      NpcKit.SetRef(a.Zdo, NpcLocker.KLocker, ZDOID.None);
      if (!NpcLocker.Adopt(a))
      {
        Npcs.Log(a.Id + ": no locker of its own near it — a new one when needed; what was in the old one is lost");
      }
    }

    /// <summary>
    /// Picks the nearest locker within 60 m (XZ) that is unclaimed or marked with this person's
    /// mark, then claims it. With a current locker, it runs only when that one is loaded and empty.
    /// The empty old one is destroyed once a better one is taken.
    /// </summary>
    internal static bool Adopt(NpcActor a)
    {
      if (a == null || !a.Owned || ZDOMan.instance == null)
      {
        return false;
      }
      ZDO old = (NpcLocker.Has(a) ? NpcLocker.Of(a, create: false) : null);
      if (NpcLocker.Has(a))
      {
        // A locker that still holds values is never swapped away.
        if (old == null || !NpcLocker.Empty(old))
        {
          return false;
        }
      }
      List<ZDO> lockers = NpcCensus.Of(NpcLocker.Prefab);
      ZDO best = null;
      float bestDistance = 60f;
      long mark = NpcKit.Mark(a.Zdo);
      foreach (ZDO item in lockers)
      {
        long owner = item.GetLong(NpcLocker.KOf, 0L);
        if (owner != 0L && owner != mark)
        {
          continue;
        }
        float distance = Utils.DistanceXZ(item.GetPosition(), a.transform.position);
        // Skip when not nearer than the best so far. Skip an unclaimed locker when a live person
        // without a locker stands closer to it, or a live person already points to it. When
        // replacing, skip the old one and any empty one. Skip any empty one more than 10 m off.
        // E.g. an unclaimed locker 8 m off that is empty and not taken, with no nearer lockerless
        // person, can win.
        if (distance >= bestDistance || (owner == 0L && NpcActor.Live.Any((NpcActor n) => n != null && n != a && !NpcLocker.Has(n) && Utils.DistanceXZ(n.transform.position, item.GetPosition()) < distance)) || (owner == 0L && NpcLocker.Taken(item.m_uid)) || (old != null && (item == old || NpcLocker.Empty(item))) || (NpcLocker.Empty(item) && !(distance <= 10f)))
        {
          continue;
        }
        bestDistance = distance;
        best = item;
      }
      if (best == null)
      {
        return false;
      }
      // Ownership is taken before the claim is written and before the old locker is destroyed.
      if (!best.IsOwner())
      {
        best.SetOwner(ZDOMan.GetSessionID());
      }
      if (old != null)
      {
        if (!old.IsOwner())
        {
          old.SetOwner(ZDOMan.GetSessionID());
        }
        ZDOMan.instance.DestroyZDO(old);
      }
      NpcKit.Mark(best);
      best.Set(NpcLocker.KOf, mark);
      NpcKit.SetRef(a.Zdo, NpcLocker.KLocker, best.m_uid);
      Npcs.Log(a.Id + ": took back its locker " + NpcKit.Ref(best.m_uid) + " (" + Mathf.RoundToInt(bestDistance) + " m off)");
      return true;
    }

    /// <summary>
    /// True when every Texts key is blank and no Lives key holds a real value by the sentinel rules
    /// in Holds.
    /// </summary>
    private static bool Empty(ZDO l)
    {
      int[] texts = Texts;
      foreach (int key in texts)
      {
        if (l.GetString(key, "").Length > 0)
        {
          return false;
        }
      }
      foreach (KeyValuePair<int, NpcLocker.Kind> item in Lives)
      {
        if (NpcLocker.Holds(l, item.Key, item.Value))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Linear scan of live persons for one whose locker ref is this id.
    /// </summary>
    private static bool Taken(ZDOID l)
    {
      foreach (NpcActor n in NpcActor.Live)
      {
        if (n != null && NpcLocker.Has(n) && NpcKit.GetRef(n.Zdo, NpcLocker.KLocker) == l)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Moves the locker onto the person once they are at least Follow (24 m) apart on XZ, e.g. at
    /// 23.9 m it stays put; it takes ownership first.
    /// </summary>
    internal static void Keep(NpcActor a)
    {
      ZDO locker = (NpcLocker.Has(a) ? NpcLocker.Of(a, create: false) : null);
      if (locker == null || Utils.DistanceXZ(locker.GetPosition(), a.transform.position) < Follow)
      {
        return;
      }
      if (!locker.IsOwner())
      {
        locker.SetOwner(ZDOMan.GetSessionID());
      }
      locker.SetPosition(a.transform.position);
    }

    /// <summary>
    /// Needs an owned person whose locker, if referenced, is loaded. Returns false when any value
    /// could not be moved and still sits on the person, so the caller can try again.
    /// </summary>
    internal static bool Migrate(NpcActor a)
    {
      ZDO person = ((a != null) ? a.Zdo : null);
      if (person == null || !a.Owned)
      {
        return false;
      }
      if (!NpcLocker.Ready(a))
      {
        return false;
      }
      bool failed = false;
      int[] items = new int[3]
      {
        ZDOVars.s_items,
        NpcWorker.KCarry,
        NpcRequests.KRequest
      };
      foreach (int key in items)
      {
        string value = person.GetString(key, "");
        if (value.Length == 0)
        {
          continue;
        }
        // The person's copy is blanked only after the locker write succeeded, so a failure leaves
        // the value where it was.
        if (NpcLocker.Set(a, key, value))
        {
          person.Set(key, "");
          Npcs.Log(a.Id + ": moved its" + ((key == NpcWorker.KCarry) ? " carry" : ((key == NpcRequests.KRequest) ? " request" : " gear")) + " into its locker");
        }
        else
        {
          failed = true;
        }
      }
      int moved = 0;
      foreach (KeyValuePair<int, NpcLocker.Kind> item in Lives)
      {
        if (NpcLocker.Move(a, person, item.Key, item.Value))
        {
          moved++;
        }
        else if (NpcLocker.Holds(person, item.Key, item.Value))
        {
          failed = true;
        }
      }
      if (moved > 0)
      {
        Npcs.Log(a.Id + ": moved " + moved + " of its values off itself into its locker (a lighter person on the net)");
      }
      return !failed;
    }

    /// <summary>
    /// Keys that Migrate moves off the person, Empty checks and the typed readers may find in the
    /// locker, each with the kind that sets its getter and sentinel.
    /// </summary>
    internal static Dictionary<int, NpcLocker.Kind> Lives => NpcLocker._lives ?? (NpcLocker._lives = new Dictionary<int, NpcLocker.Kind>
    {
      {
        NpcVoice.KSeen,
        NpcLocker.Kind.Text
      },
      {
        NpcMind.KPlans,
        NpcLocker.Kind.Text
      },
      {
        NpcMind.KStayUntil,
        NpcLocker.Kind.Long
      },
      {
        NpcResident.KBed,
        NpcLocker.Kind.Text
      },
      {
        NpcResident.KSettledAt,
        NpcLocker.Kind.Long
      },
      {
        NpcResident.KMovedOut,
        NpcLocker.Kind.Vec
      },
      {
        NpcWorker.KJob,
        NpcLocker.Kind.Text
      },
      {
        NpcWorker.KChest,
        NpcLocker.Kind.Text
      },
      {
        NpcWorker.KSupply,
        NpcLocker.Kind.Text
      },
      {
        NpcKitchen.KTier,
        NpcLocker.Kind.Int
      },
      {
        NpcWorker.KInbox,
        NpcLocker.Kind.Text
      },
      {
        NpcWorker.KTarget,
        NpcLocker.Kind.Text
      },
      {
        NpcWorker.KNowhere,
        NpcLocker.Kind.Text
      },
      {
        NpcWorker.KHouse,
        NpcLocker.Kind.Vec
      },
      {
        NpcWorker.KStore,
        NpcLocker.Kind.Vec
      },
      {
        NpcWorker.KPost,
        NpcLocker.Kind.Vec
      },
      {
        NpcWorker.KPatrol,
        NpcLocker.Kind.Int
      },
      {
        NpcHew.KArea,
        NpcLocker.Kind.Vec
      },
      {
        NpcTidy.KOff,
        NpcLocker.Kind.Int
      },
      {
        NpcLevers.KVars,
        NpcLocker.Kind.Text
      },
      {
        NpcLevers.KTraits,
        NpcLocker.Kind.Text
      },
      {
        NpcKnack.KKnack,
        NpcLocker.Kind.Text
      },
      {
        NpcBackstory.KStory,
        NpcLocker.Kind.Text
      },
      {
        NpcToil.KMood,
        NpcLocker.Kind.Num
      },
      {
        NpcToil.KTired,
        NpcLocker.Kind.Num
      },
      {
        NpcToil.KLow,
        NpcLocker.Kind.Num
      },
      {
        NpcToil.KWhy,
        NpcLocker.Kind.Int
      },
      {
        NpcToil.KMoodParts,
        NpcLocker.Kind.Text
      },
      {
        NpcToil.KUnpaid,
        NpcLocker.Kind.Int
      },
      {
        NpcToil.KPayNext,
        NpcLocker.Kind.Long
      },
      {
        NpcHunger.KFull,
        NpcLocker.Kind.Num
      },
      {
        NpcHunger.KStarved,
        NpcLocker.Kind.Num
      },
      {
        NpcNews.KKeys,
        NpcLocker.Kind.Int
      },
      {
        NpcRequests.KAskNext,
        NpcLocker.Kind.Long
      },
      {
        NpcMind.KFought,
        NpcLocker.Kind.Text
      },
      {
        NpcRaven.KHeldUntil,
        NpcLocker.Kind.Long
      }
    });

    /// <summary>
    /// Read-only lookup: never creates a locker or takes ownership. Null when the person has no ref
    /// text, the text does not resolve, or the ZDO is not loaded.
    /// </summary>
    private static ZDO Here(ZDO person)
    {
      if (person == null || ZDOMan.instance == null)
      {
        return null;
      }
      string text = person.GetString(NpcLocker.KLocker, "");
      if (text.Length == 0)
      {
        return null;
      }
      KeyValuePair<string, ZDOID> cached;
      // A cached entry is reused when the ref text is the same string, by reference or by value;
      // any other text is resolved again.
      if (!NpcLocker._here.TryGetValue(person.m_uid, out cached) || (!object.ReferenceEquals(cached.Key, text) && cached.Key != text))
      {
        ZDOID id = NpcKit.Resolve(text);
        if (id.IsNone())
        {
          return null;
        }
        // Past 512 entries the whole cache is dropped rather than trimmed; later lookups simply
        // resolve again.
        if (NpcLocker._here.Count > 512)
        {
          NpcLocker._here.Clear();
        }
        cached = new KeyValuePair<string, ZDOID>(text, id);
        NpcLocker._here[person.m_uid] = cached;
      }
      return ZDOMan.instance.GetZDO(cached.Value);
    }

    /// <summary>
    /// The person's own value wins, an empty string included; only a missing key or Gone falls
    /// through to the locker, then to def.
    /// </summary>
    internal static string Text(ZDO z, int key, string def = "")
    {
      if (z == null)
      {
        return def;
      }
      string text = z.GetString(key, null);
      if (text != null && text != NpcLocker.Gone)
      {
        return text;
      }
      ZDO locker = NpcLocker.Here(z);
      if (locker == null)
      {
        return def;
      }
      return locker.GetString(key, def);
    }

    /// <summary>
    /// NaN on the person means absent or moved, so a NaN value cannot be told apart from a moved
    /// one.
    /// </summary>
    internal static float Num(ZDO z, int key, float def)
    {
      if (z == null)
      {
        return def;
      }
      float num = z.GetFloat(key, float.NaN);
      if (!float.IsNaN(num))
      {
        return num;
      }
      ZDO locker = NpcLocker.Here(z);
      if (locker == null)
      {
        return def;
      }
      return locker.GetFloat(key, def);
    }

    /// <summary>
    /// int.MinValue is the sentinel, so that value itself always reads through to the locker or
    /// def.
    /// </summary>
    internal static int Int(ZDO z, int key, int def = 0)
    {
      if (z == null)
      {
        return def;
      }
      int num = z.GetInt(key, int.MinValue);
      if (num != int.MinValue)
      {
        return num;
      }
      ZDO locker = NpcLocker.Here(z);
      if (locker == null)
      {
        return def;
      }
      return locker.GetInt(key, def);
    }

    /// <summary>
    /// long.MinValue plays the same sentinel part as int.MinValue does in Int.
    /// </summary>
    internal static long Long(ZDO z, int key, long def = 0L)
    {
      if (z == null)
      {
        return def;
      }
      long num = z.GetLong(key, long.MinValue);
      if (num != long.MinValue)
      {
        return num;
      }
      ZDO locker = NpcLocker.Here(z);
      if (locker == null)
      {
        return def;
      }
      return locker.GetLong(key, def);
    }

    /// <summary>
    /// Only x is tested for NaN, matching NoVec and Holds.
    /// </summary>
    internal static Vector3 Vec(ZDO z, int key, Vector3 def)
    {
      if (z == null)
      {
        return def;
      }
      Vector3 vec = z.GetVec3(key, NpcLocker.NoVec);
      if (!float.IsNaN(vec.x))
      {
        return vec;
      }
      ZDO locker = NpcLocker.Here(z);
      if (locker == null)
      {
        return def;
      }
      return locker.GetVec3(key, def);
    }

    /// <summary>
    /// Bools are kept as ints; any non-zero reads true.
    /// </summary>
    internal static bool Flag(ZDO z, int key)
    {
      return NpcLocker.Int(z, key, 0) != 0;
    }

    /// <summary>
    /// References are kept as text, so they follow the same person-then-locker fallback as Text.
    /// </summary>
    internal static ZDOID Ref(ZDO z, int key)
    {
      return NpcKit.Resolve(NpcLocker.Text(z, key, ""));
    }

    internal static bool HasRef(ZDO z, int key)
    {
      return NpcLocker.Text(z, key, "").Length > 0;
    }

    /// <summary>
    /// Write-side lookup: creates a locker only when the person has no KLocker ref at all and is a
    /// live actor; a ref to an unloaded locker yields null, and Put then writes on the person.
    /// </summary>
    private static ZDO Into(ZDO z)
    {
      ZDO locker = NpcLocker.Here(z);
      if (locker == null && z != null && !NpcKit.HasRef(z, NpcLocker.KLocker))
      {
        NpcActor actor = NpcLocker.Of(z);
        if (actor != null)
        {
          locker = NpcLocker.Of(actor, create: true);
        }
      }
      if (locker != null && !locker.IsOwner())
      {
        locker.SetOwner(ZDOMan.GetSessionID());
      }
      return locker;
    }

    /// <summary>
    /// Linear scan of live actors for the one wearing this ZDO.
    /// </summary>
    private static NpcActor Of(ZDO z)
    {
      foreach (NpcActor n in NpcActor.Live)
      {
        if (n != null && n.Zdo == z)
        {
          return n;
        }
      }
      return null;
    }

    /// <summary>
    /// Null is stored as "". With a locker, the value goes there and the person's copy is stamped
    /// Gone; without one, it is kept on the person.
    /// </summary>
    internal static void Put(ZDO z, int key, string v)
    {
      if (z == null)
      {
        return;
      }
      v = v ?? "";
      ZDO locker = NpcLocker.Into(z);
      if (locker == null)
      {
        if (z.GetString(key, "") != v)
        {
          z.Set(key, v);
        }
        return;
      }
      // Compares against null so an absent key is written even when v is "".
      if (locker.GetString(key, null) != v)
      {
        locker.Set(key, v);
      }
      // Written into the locker first, then cleared on the person, so a reader finds the value in
      // one place or the other.
      NpcLocker.Off(z, key, NpcLocker.Kind.Text);
    }

    internal static void Put(ZDO z, int key, float v)
    {
      if (z == null)
      {
        return;
      }
      ZDO locker = NpcLocker.Into(z);
      if (locker == null)
      {
        // NaN never equals itself, so storing NaN always writes.
        if (z.GetFloat(key, float.NaN) != v)
        {
          z.Set(key, v);
        }
      }
      else
      {
        if (locker.GetFloat(key, float.NaN) != v)
        {
          locker.Set(key, v);
        }
        NpcLocker.Off(z, key, NpcLocker.Kind.Num);
      }
    }

    internal static void Put(ZDO z, int key, int v)
    {
      if (z == null)
      {
        return;
      }
      ZDO locker = NpcLocker.Into(z);
      if (locker == null)
      {
        if (z.GetInt(key, int.MinValue) != v)
        {
          z.Set(key, v, false);
        }
      }
      else
      {
        if (locker.GetInt(key, int.MinValue) != v)
        {
          locker.Set(key, v, false);
        }
        NpcLocker.Off(z, key, NpcLocker.Kind.Int);
      }
    }

    internal static void Put(ZDO z, int key, long v)
    {
      if (z == null)
      {
        return;
      }
      ZDO locker = NpcLocker.Into(z);
      if (locker == null)
      {
        if (z.GetLong(key, long.MinValue) != v)
        {
          z.Set(key, v);
        }
      }
      else
      {
        if (locker.GetLong(key, long.MinValue) != v)
        {
          locker.Set(key, v);
        }
        NpcLocker.Off(z, key, NpcLocker.Kind.Long);
      }
    }

    internal static void Put(ZDO z, int key, Vector3 v)
    {
      if (z == null)
      {
        return;
      }
      ZDO locker = NpcLocker.Into(z);
      if (locker == null)
      {
        if (z.GetVec3(key, NpcLocker.NoVec) != v)
        {
          z.Set(key, v);
        }
      }
      else
      {
        if (locker.GetVec3(key, NpcLocker.NoVec) != v)
        {
          locker.Set(key, v);
        }
        NpcLocker.Off(z, key, NpcLocker.Kind.Vec);
      }
    }

    /// <summary>
    /// Stored as 1 or 0 through the int Put, and read back by Flag.
    /// </summary>
    internal static void Put(ZDO z, int key, bool v)
    {
      NpcLocker.Put(z, key, v ? 1 : 0);
    }

    /// <summary>
    /// The id is saved as text and read back through Ref.
    /// </summary>
    internal static void PutRef(ZDO z, int key, ZDOID id)
    {
      NpcLocker.Put(z, key, NpcKit.Save(id));
    }

    /// <summary>
    /// Only the owner of the person's ZDO stamps the sentinel, and only over a real value.
    /// Elsewhere the person's old value stays and, since readers prefer it, shadows the locker
    /// until the owner clears it.
    /// </summary>
    private static void Off(ZDO z, int key, NpcLocker.Kind k)
    {
      if (!z.IsOwner() || !NpcLocker.Holds(z, key, k))
      {
        return;
      }
      switch (k)
      {
      case NpcLocker.Kind.Text:
        z.Set(key, NpcLocker.Gone);
        break;
      case NpcLocker.Kind.Num:
        z.Set(key, float.NaN);
        break;
      case NpcLocker.Kind.Int:
        z.Set(key, int.MinValue, false);
        break;
      case NpcLocker.Kind.Long:
        z.Set(key, long.MinValue);
        break;
      default:
        z.Set(key, NpcLocker.NoVec);
        break;
      }
    }

    /// <summary>
    /// A missing key returns the sentinel default, so absent and moved both read as not held.
    /// </summary>
    private static bool Holds(ZDO z, int key, NpcLocker.Kind k)
    {
      switch (k)
      {
      case NpcLocker.Kind.Text:
      {
        string value = z.GetString(key, null);
        return value != null && value != NpcLocker.Gone;
      }
      case NpcLocker.Kind.Num:
        return !float.IsNaN(z.GetFloat(key, float.NaN));
      case NpcLocker.Kind.Int:
        return z.GetInt(key, int.MinValue) != int.MinValue;
      case NpcLocker.Kind.Long:
        return z.GetLong(key, long.MinValue) != long.MinValue;
      default:
        return !float.IsNaN(z.GetVec3(key, NpcLocker.NoVec).x);
      }
    }

    /// <summary>
    /// Copies the person's value to the locker as is, with no equality check, then lets Off clear
    /// the person's copy.
    /// </summary>
    private static bool Move(NpcActor a, ZDO z, int key, NpcLocker.Kind k)
    {
      if (!NpcLocker.Holds(z, key, k))
      {
        return false;
      }
      ZDO locker = NpcLocker.Of(a, create: true);
      if (locker == null)
      {
        return false;
      }
      if (!locker.IsOwner())
      {
        locker.SetOwner(ZDOMan.GetSessionID());
      }
      switch (k)
      {
      case NpcLocker.Kind.Text:
        locker.Set(key, z.GetString(key, ""));
        break;
      case NpcLocker.Kind.Num:
        locker.Set(key, z.GetFloat(key, 0f));
        break;
      case NpcLocker.Kind.Int:
        locker.Set(key, z.GetInt(key, 0), false);
        break;
      case NpcLocker.Kind.Long:
        locker.Set(key, z.GetLong(key, 0L));
        break;
      default:
        locker.Set(key, z.GetVec3(key, Vector3.zero));
        break;
      }
      NpcLocker.Off(z, key, k);
      return true;
    }

    /// <summary>
    /// Destroys the locker after taking ownership; the person's KLocker ref is left as it was.
    /// </summary>
    internal static void Remove(NpcActor a)
    {
      ZDO locker = (NpcLocker.Has(a) ? NpcLocker.Of(a, create: false) : null);
      if (locker == null)
      {
        return;
      }
      if (!locker.IsOwner())
      {
        locker.SetOwner(ZDOMan.GetSessionID());
      }
      ZDOMan.instance.DestroyZDO(locker);
    }
  }
}
