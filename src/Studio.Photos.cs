/*
 * Coroutines that inspect a named NPC or a Workshop model and report on it: a per-skin bone check,
 * camera sheets of the body at one moment or over time, a per-step trace of movement and
 * animation, an icon photo, and a guarded scene run. Each first resolves its subject and stops
 * with a single note when that fails. The sheet and photo coroutines wait for the end of a frame,
 * or for a few frames, before shooting. They free their textures, rigs and studio objects in
 * finally blocks. Results go out through Studio.Note under the given name, and NoteMore adds to
 * that note after a scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
	internal static partial class Studio
	{
		// `body <Name>`: the skin report. For every skin it lists the mesh, whether the skin is
		// drawn or hidden, its size and root, and its bones. Bones that are missing, lie outside
		// the body or stand far from the hips are counted and listed.
		internal static IEnumerator SkinReport(string name, string who)
		{
			// NpcFor turns the typed name into an actor; null means no match, so the report ends
			// after one note pointing to the list command.
			NpcActor npc = Studio.NpcFor(who);
			if (npc == null)
			{
				Studio.Note(name, "no NPC «" + who + "» (raven npc list)");
				yield break;
			}
			Humanoid humanoid = npc.GetComponent<Humanoid>();
			Animator animator = humanoid != null ? humanoid.GetComponentInChildren<Animator>() : null;
			// Hips are looked up only when both the humanoid and its animator exist; otherwise the
			// centre falls back to one unit above the NPC's root, so distances are still measured
			// from roughly mid-body.
			Transform hips = humanoid != null && animator != null ? BodyClips.SkeletonBone(humanoid, animator.transform, "Hips") : null;
			Vector3 centre = hips != null ? hips.position : npc.transform.position + Vector3.up;
			StringBuilder report = new StringBuilder();
			// Invariant culture keeps the decimal point a dot whatever the machine's locale, e.g.
			// 1.25 rather than 1,25.
			CultureInfo inv = CultureInfo.InvariantCulture;
			// The true argument includes skins on inactive objects, which is how a skin can be
			// reported as hidden.
			foreach (SkinnedMeshRenderer skin in npc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
			{
				Transform[] bones = skin.bones;
				int missing = 0;
				int outside = 0;
				int far = 0;
				int build = 0;
				StringBuilder odd = new StringBuilder();
				if (bones != null)
				{
					foreach (Transform bone in bones)
					{
						// Null slots in the bone array are counted as missing and skipped, since
						// they have no position or parent to test.
						if (bone == null)
						{
							missing++;
							continue;
						}
						if (bone.name == "rw_build")
							build++;
						// IsChildOf is true for the NPC's own transform and all its descendants,
						// so only a bone under some other object counts as outside.
						bool inside = bone.IsChildOf(npc.transform);
						float distance = Vector3.Distance(bone.position, centre);
						if (!inside)
							outside++;
						if (distance > Studio.SkinFar)
							far++;
						// A bone that is outside, far, or both gets one listed entry. New entries
						// stop once the text reaches 600 characters, but the counters still cover
						// every bone.
						if ((!inside || distance > Studio.SkinFar) && odd.Length < 600)
						{
							odd.Append("\n      ").Append(Studio.BonePath(bone)).Append(" — ")
								.Append(distance.ToString("0.00", inv)).Append(" m from the hips")
								.Append(inside ? "" : ", OUTSIDE the body");
						}
					}
				}
				// Renderer bounds are in world space, so the size reflects the current pose and
				// scale rather than the raw mesh.
				Bounds bounds = skin.bounds;
				report.Append('\n').Append(skin.name)
					.Append(" [").Append(skin.sharedMesh != null ? skin.sharedMesh.name : "no mesh").Append("] ")
					.Append(skin.enabled && skin.gameObject.activeInHierarchy ? "drawn" : "hidden")
					.Append(", size ").Append(bounds.size.x.ToString("0.00", inv)).Append('×')
					.Append(bounds.size.y.ToString("0.00", inv)).Append('×')
					.Append(bounds.size.z.ToString("0.00", inv)).Append(" m")
					.Append(", root ").Append(skin.rootBone != null ? skin.rootBone.name : "none")
					.Append(", bones ").Append(bones != null ? bones.Length : 0)
					.Append(" (build children ").Append(build)
					.Append(", missing ").Append(missing)
					.Append(", outside ").Append(outside)
					.Append(", far ").Append(far).Append(')')
					.Append(odd);
			}
			// An empty report means the NPC has no skinned renderers at all.
			Studio.Note(name, report.Length > 0 ? report.ToString() : "no skins");
		}

		// `npc <Name> [views]`: one sheet with one column per camera. The file name and the
		// chosen columns are logged.
		internal static IEnumerator NpcSheet(string name, string who, string views)
		{
			NpcActor npc = Studio.NpcFor(who);
			if (npc == null)
			{
				Studio.Note(name, "no NPC «" + who + "» (raven npc list)");
				yield break;
			}
			// The sheet is a single row of Cell-sized squares, one per camera, e.g. three cameras
			// with a Cell of 256 give a 768×256 image.
			Rig rig = Studio.Make(views, Cell);
			Texture2D sheet = new Texture2D(Cell * rig.Cams.Count, Cell, TextureFormat.RGB24, false);
			try
			{
				// The shot is taken at the end of a frame; the texture and rig are freed in the
				// finally block even if placing, shooting or saving throws.
				yield return new WaitForEndOfFrame();
				Studio.PlaceBody(rig, npc);
				Studio.Shoot(rig, new Texture2D[] { sheet }, 0, rig.Cams.Count, 1);
				Studio.Save(name, sheet);
			}
			finally
			{
				UnityEngine.Object.Destroy(sheet);
				Studio.Drop(rig);
			}
			Studio.Note(name, npc.Describe(Player.m_localPlayer) + "; columns: " + string.Join(", ", rig.Views.ToArray()));
		}

		// `pose <Name> [secs] [fps]`: the body photographed a few times a second, one sheet per
		// camera with one cell per frame, and each frame's description logged.
		internal static IEnumerator PoseSheets(string name, string who, float seconds, float fps, string views)
		{
			NpcActor npc = Studio.NpcFor(who);
			if (npc == null)
			{
				Studio.Note(name, "no NPC «" + who + "» (raven npc list)");
				yield break;
			}
			// Frame count is seconds × fps, rounded and clamped to 1..BodyFrames, e.g. 2 s at 4
			// fps gives 8 frames, and 0 seconds still gives one.
			int frames = Mathf.Clamp(Mathf.RoundToInt(seconds * fps), 1, BodyFrames);
			Rig rig = Studio.Make(views, Cell);
			int cols;
			int rows;
			// HeroSheets returns one texture per view plus the cols × rows grid that Shoot uses to
			// place each frame's cell.
			Texture2D[] sheets = Studio.HeroSheets(rig, frames, out cols, out rows);
			StringBuilder log = new StringBuilder();
			try
			{
				for (int frame = 0; frame < frames; frame++)
				{
					yield return new WaitForEndOfFrame();
					// A destroyed NPC compares equal to null under Unity's object rules, so a body
					// that despawns mid-run ends the loop with a "gone" row, and the frames taken
					// so far are still saved.
					if (npc == null)
					{
						log.Append("\n").Append(frame).Append(": gone");
						break;
					}
					Studio.PlaceBody(rig, npc);
					Studio.Shoot(rig, sheets, frame, cols, rows);
					log.Append("\n").Append(frame).Append(": ").Append(npc.Describe(Player.m_localPlayer));
					// The gap between frames is 1/fps seconds, with fps floored at 0.2, so a zero
					// or tiny rate waits at most five seconds instead of dividing by zero.
					yield return new WaitForSeconds(1f / Mathf.Max(0.2f, fps));
				}
				Studio.HeroSave(name, rig, sheets);
			}
			finally
			{
				Studio.HeroFree(sheets, rig);
			}
			// The frame count logged is the planned one, even if the loop broke early.
			Studio.Note(name, string.Concat(new object[] { frames, " frames, ", fps.ToString("0.#"), " a second; one sheet per view: ", string.Join(", ", rig.Views.ToArray()), log }));
		}

		// The shape of a body against the player's (scale, capsule, network scale, level, parts,
		// rigidbody, hold, mind), then a row per fixed step and per frame for a few seconds.
		internal static IEnumerator BodyTrace(string name, string who, float seconds)
		{
			NpcActor npc = Studio.NpcFor(who);
			if (npc == null)
			{
				Studio.Note(name, "no NPC «" + who + "» (raven npc list)");
				yield break;
			}
			Character character = npc.GetComponent<Character>();
			Rigidbody body = npc.GetComponent<Rigidbody>();
			Animator animator = npc.GetComponentInChildren<Animator>();
			StringBuilder report = new StringBuilder();
			CultureInfo inv = CultureInfo.InvariantCulture;
			CapsuleCollider capsule = npc.GetComponent<CapsuleCollider>();
			Player player = Player.m_localPlayer;
			CapsuleCollider yours = player != null ? player.GetComponent<CapsuleCollider>() : null;
			// lossyScale.y is the world scale after all parents, while the localScale line below
			// shows the NPC's own factor, so comparing them shows whether a parent scales the
			// body.
			report.Append("body: scale ").Append(npc.transform.lossyScale.y.ToString("0.###", inv))
				.Append(" · ").Append(BodyBuild.Report(npc));
			if (capsule != null)
			{
				report.Append(", capsule h ").Append(capsule.height.ToString("0.###", inv))
					.Append(" r ").Append(capsule.radius.ToString("0.###", inv))
					.Append(" centre y ").Append(capsule.center.y.ToString("0.###", inv));
			}
			if (yours != null)
			{
				report.Append(" | yours: scale ").Append(player.transform.lossyScale.y.ToString("0.###", inv))
					.Append(", capsule h ").Append(yours.height.ToString("0.###", inv))
					.Append(" r ").Append(yours.radius.ToString("0.###", inv))
					.Append(" centre y ").Append(yours.center.y.ToString("0.###", inv));
			}
			report.Append("\nscale: own ").Append(npc.transform.localScale.ToString("0.###"))
				.Append(", parent ").Append(npc.transform.parent != null ? npc.transform.parent.name : "none");
			ZNetView view = npc.GetComponent<ZNetView>();
			if (view != null && view.IsValid())
			{
				// The networked scale is read from the ZDO both as a vector and as a scalar, with
				// zero as the default, and only when the view is valid.
				report.Append(", net scale ").Append(view.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.zero).ToString("0.###"))
					.Append(" / ").Append(view.GetZDO().GetFloat(ZDOVars.s_scaleScalarHash, 0f).ToString("0.###", inv))
					.Append(", sync initial scale ").Append(view.m_syncInitialScale);
			}
			if (character != null)
				report.Append(", level ").Append(character.GetLevel());
			report.Append("\nparts:");
			foreach (Component part in npc.GetComponents<Component>())
			{
				if (part != null)
					report.Append(' ').Append(part.GetType().Name);
			}
			if (body != null)
			{
				report.Append("\nrigidbody: interpolation ").Append(body.interpolation)
					.Append(", kinematic ").Append(body.isKinematic)
					.Append(", gravity ").Append(body.useGravity);
			}
			report.Append("\nhold: ").Append(NpcBody.HoldOn ? "on" : "off").Append(", attached bodies ").Append(NpcBody.Held.Count);
			if (npc.Mind != null)
				report.Append("\nmind: ").Append(npc.Mind.Describe());
			report.Append("\n\nkind  t      dx    dy    dz  (cm)  yaw     vel     ground attached  anim state (hash) trans");
			Vector3 start = npc.transform.position;
			float startTime = Time.time;
			// The trace length is the requested seconds clamped to 0.2..6, so 10 becomes 6.
			float until = Time.time + Mathf.Clamp(seconds, 0.2f, 6f);
			// The last ground touch is read by reflection through Harmony's Traverse, once per
			// row.
			Traverse ground = Traverse.Create(character).Field("m_lastGroundTouch");
			int rows = 0;
			// Each pass adds two rows: a fixed row right after physics and a frame row after the
			// next frame. The 600-row cap therefore allows 300 passes, which is about five seconds
			// at 60 frames a second.
			while (Time.time < until && npc != null && rows < 600)
			{
				yield return new WaitForFixedUpdate();
				// The NPC is checked again after every wait because it can be destroyed while the
				// coroutine is suspended.
				if (npc == null)
					break;
				Studio.Row(report, "fixed", npc, character, body, animator, start, startTime, ground, inv);
				rows++;
				yield return null;
				if (npc == null)
					break;
				Studio.Row(report, "frame", npc, character, body, animator, start, startTime, ground, inv);
				rows++;
			}
			Studio.Note(name, report.ToString());
		}

		// `photo [id] [yaw] [pitch] [zoom]`: a Workshop model photographed with its icon settings
		// and saved through the icon's own writer, with a copy kept for the studio.
		internal static IEnumerator Photo(string id, float yaw, float pitch, float zoom)
		{
			WsModel model = null;
			// Each Workshop file is loaded and its icon key compared to the id. The first match
			// wins, and files that fail to load are skipped.
			foreach (string file in WsFiles.List())
			{
				WsModel loaded = WsFiles.Load(file);
				if (loaded != null && IconPhotos.KeyOf(loaded) == id)
				{
					model = loaded;
					break;
				}
			}
			if (model == null)
			{
				Studio.Note("photo_" + id, "no Workshop model with this id");
				yield break;
			}
			// A negative layer means no free render layer is available for the photo.
			int layer = RavenFx.FreeLayer();
			if (layer < 0)
			{
				Studio.Note("photo_" + id, "no free layer");
				yield break;
			}
			// The studio sits 9800 units above the origin on its own layer, far from the playable
			// world.
			PhotoStudio photoStudio = new PhotoStudio("RavenWatch_StudioPhoto", new Vector3(0f, 9800f, 0f), layer);
			WsView view = new WsView(photoStudio.Subject, layer, false);
			try
			{
				// The model is synced, then Prepare runs before and again after two skipped
				// frames, so the model has time to settle before Measure. A failed Measure means
				// nothing was visible and no icon is made.
				view.Sync(model);
				photoStudio.Prepare();
				yield return null;
				yield return null;
				photoStudio.Prepare();
				if (!photoStudio.Measure())
				{
					Studio.Note("photo_" + id, "nothing seen");
					yield break;
				}
				// NaN marks an argument that was not given, so only supplied values override the
				// stored settings for this id.
				PhotoSet settings = IconPhotos.SettingsOf(id);
				if (!float.IsNaN(yaw))
					settings.Yaw = yaw;
				if (!float.IsNaN(pitch))
					settings.Pitch = pitch;
				if (!float.IsNaN(zoom))
					settings.Zoom = zoom;
				int solid;
				Color32[] pixels = photoStudio.Clean(settings, out solid);
				Texture2D icon = IconPhotos.Finish(pixels, settings.Trim);
				// The icon is written by the icon writer and also through Studio.Save, then
				// destroyed. The note reports whether the icon save succeeded and the solid pixel
				// count.
				bool saved = IconPhotos.Save(id, icon, settings, model.Name);
				Studio.Save("photo_" + id, icon);
				UnityEngine.Object.Destroy(icon);
				Studio.Note("photo_" + id, string.Concat(new object[] { saved ? "saved" : "NOT saved", ", solid ", solid, " px, ", settings.ToLine() }));
			}
			finally
			{
				// Cleanup sits in finally, so the early "nothing seen" exit also clears the view
				// and disposes the studio.
				view.Clear();
				photoStudio.Dispose();
			}
		}

		// `scene <scene-id>`: the scene run with the player's state noted first and given back
		// afterwards; a scene the run left playing is stopped.
		internal static IEnumerator Scene(string name, string id, float fps, int from)
		{
			StoryScenes.SceneDef scene = StoryScenes.Find(id);
			Player player = Player.m_localPlayer;
			if (scene == null || player == null)
			{
				Studio.Note(name, scene == null ? "no scene «" + id + "»" : "no player");
				yield break;
			}
			// The player's state is captured so it can be restored. The scene already playing is
			// remembered so that one started by the run can be told apart.
			TestState state = new TestState(player);
			string playing = StoryScenes.Playing;
			// The run is stepped by hand inside this iterator, so the finally block below still
			// restores the player's state if a step throws.
			IEnumerator run = Studio.SceneRun(name, scene, fps, from);
			try
			{
				while (run.MoveNext())
					yield return run.Current;
			}
			finally
			{
				// Only a scene that is playing now and differs from the one playing at the start
				// is stopped, so a scene that was already running is left alone.
				if (StoryScenes.Playing.Length > 0 && StoryScenes.Playing != playing)
					StoryScenes.Stop("перевірка студії скінчилась");
				// The local player is looked up again for the restore. The note lists the state
				// the run had changed.
				state.Back(Player.m_localPlayer);
				if (state.Changed.Count > 0)
					Studio.NoteMore(name, "given back after the run: " + string.Join(", ", state.Changed.ToArray()));
			}
		}
	}
}
