/*
 * Wires the story's modules into shared hook lists: a server tick that runs named parts, quest
 * conditions and per-quest and per-frame checks, scene steps with their scene-end callbacks, and
 * NPC tick, unload and placement hooks. Each method only adds entries or assigns delegates, and
 * the real work happens in the modules they point to.
 */
namespace WeldaVex;

/// The built-in conditions, actions, scene steps and people hooks of the story,
/// and the story's server tick.
internal static class StoryModules {
	/// <summary>
	/// Built once, when the class is first used, so each server tick runs the same parts in the
	/// order they were added: people before first heart.
	/// </summary>
	private static readonly Parts Server = MakeServer();

	private static Parts MakeServer() {
		var parts = new Parts("StoryModules");
		parts.Add("people", StoryPeople.ServerTick);
		parts.Add("first heart", StoryHeart.ServerTick);
		return parts;
	}

	internal static void ServerTick() {
		Server.Run(null);
	}

	internal static void Conds() {
		StoryQuests.Places();
		StoryOwn.Conds();
		StoryHeart.Actions();
		NpcRaven.Actions();
		StorySpot.Actions();
		StoryTales.Register();
		StoryQuests.Each.Add("tales", StoryTales.Look);
		StoryQuests.Each.Add("quiet rounds", StoryHush.Look);
		StoryQuests.Each.Add("call mark", StoryCallMark.Look);
		StoryQuests.Each.Add("been", StoryTrackConds.Been);
		StoryQuests.Each.Add("heart known", StoryHeart.Look);
		StoryQuests.Frame.Add("book given", p => RavenBook.Given(p));
		StoryQuests.Frame.Add("quiet rounds", StoryHush.Tick);
		StoryQuests.Frame.Add("props", StoryProps.Look);
		StoryQuests.Frame.Add("watching", StoryWatch.Look);
	}

	/// the scene steps of the story and what runs when a scene ends
	internal static void Steps() {
		StoryOwn.Steps();
		StoryHeart.Steps();
		StoryAudio.Steps();
		StoryScenes.Ends.Add(StoryAudio.SceneEnd);
		StoryScenes.Ends.Add(StoryOwn.SceneEnd);
		StoryScenes.OwnEnds.Add(StoryOwn.SceneEnd);
		// Ravens stay silent while any scene is playing, that is, while Playing is non-empty.
		RavenSkills.Silence.Add(() => StoryScenes.Playing.Length > 0);
	}

	internal static void People() {
		// A stray counts as told when StoryHold returns a non-empty value for its id, with a
		// missing id read as "".
		NpcStray.Told = z => StoryHold.Of(z.GetString(Npcs.KId, "")).Length > 0;
		NpcActor.Ticks.Add(StoryHold.Tick);
		NpcActor.Unloaded.Add(StoryHold.Forget);
		NpcActor.Ticks.Add(StoryTales.Tick);
		NpcActor.Unloaded.Add(StoryTales.Forget);
		NpcMind.KeepClip = StoryHold.KeepsClip;
		NpcPlaces.Authored = StoryLife.Places;
		NpcActor.Ticks.Add(StoryProps.Keep);
		NpcActor.Unloaded.Add(StoryProps.Forget);
		NpcPlaces.ClipBegins = a => StoryProps.SetDown(a, true, false);
	}
}
