using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// Story marks on the game map, by key: a mark with its label and, for a radius
/// above zero, a circle around it. A fresh map forgets every mark it held.
internal static class StoryMap {
	private sealed class Entry {
		internal Vector3 At;
		internal string Label;
		internal float Radius;
		internal Minimap.PinData Mark;
		internal Minimap.PinData Ring;
	}

	private static readonly Dictionary<string, Entry> Marks = new Dictionary<string, Entry>();
	private static Minimap _map;

	internal static int Count {
		get { return Marks.Count; }
	}

	/// a radius above zero adds a circle of that radius around the mark
	internal static void Set(string key, Vector3 at, string label, float radius) {
		if (Minimap.instance == null) return;
		// A new map instance empties the table first, so old pins are never removed from a map
		// that did not hold them.
		Fresh();
		Entry e;
		if (Marks.TryGetValue(key, out e)) {
			// Within half a unit, with the same label and radius, the pins are left alone so the
			// mark does not flicker.
			if ((e.At - at).sqrMagnitude < 0.25f && e.Label == label && Mathf.Approximately(e.Radius, radius)) return;
			Remove(e);
		}
		e = new Entry { At = at, Label = label, Radius = radius };
		if (radius > 0f) {
			// The circle is sized by its diameter, so world size is twice the radius.
			e.Ring = Minimap.instance.AddPin(at, Minimap.PinType.EventArea, "", false, false);
			e.Ring.m_worldSize = radius * 2f;
			e.Ring.m_icon = ErrandMap.GreyOf(e.Ring.m_icon);
		}
		e.Mark = Minimap.instance.AddPin(at, Minimap.PinType.RandomEvent, label, false, false);
		e.Mark.m_animate = true;
		e.Mark.m_icon = ErrandMap.GreyOf(e.Mark.m_icon);
		Marks[key] = e;
	}

	/// where the mark of this key is, while the map that holds it is still the same
	internal static bool Where(string key, out Vector3 at) {
		at = Vector3.zero;
		Entry e;
		if (_map != Minimap.instance || !Marks.TryGetValue(key, out e)) return false;
		at = e.At;
		return true;
	}

	internal static void Clear(string key) {
		Entry e;
		if (!Marks.TryGetValue(key, out e)) return;
		Marks.Remove(key);
		// The key is always dropped, but pins are removed only from the map that still holds them.
		if (_map == Minimap.instance) Remove(e);
	}

	internal static readonly Color Mark = new Color(1f, 0.8f, 0.3f, 1f);

	internal static readonly Color Ring = new Color(1f, 0.78f, 0.3f, 0.8f);

	/// repaints every mark and circle in their own colours
	internal static void Tint() {
		foreach (Entry e in Marks.Values) {
			Paint(e.Ring, Ring);
			Paint(e.Mark, Mark);
		}
	}

	private static void Paint(Minimap.PinData p, Color c) {
		if (p == null) return;
		// Colours are written only when they differ, which keeps repeated tints cheap.
		if (p.m_iconElement != null && p.m_iconElement.color != c) p.m_iconElement.color = c;
		if (p.m_NamePinData != null && p.m_NamePinData.PinNameText != null
			&& p.m_NamePinData.PinNameText.color != c)
			p.m_NamePinData.PinNameText.color = c;
	}

	private static void Fresh() {
		if (_map == Minimap.instance) return;
		_map = Minimap.instance;
		Marks.Clear();
	}

	private static void Remove(Entry e) {
		if (Minimap.instance == null) return;
		if (e.Ring != null) Minimap.instance.RemovePin(e.Ring);
		if (e.Mark != null) Minimap.instance.RemovePin(e.Mark);
	}
}
