// Stand-in for Valheim's radial menu (Valheim.UI, no engine here): configs fill a ring of elements, laid out in layers round the centre, each showing its name and status line; picking (a click) runs its action.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    public class RadialArray<T> where T : class
    {
        T[] m_array = new T[0];
        public T[] GetArray => m_array;
        public int Count { get; private set; }
        public void Set(List<T> items) { m_array = items.ToArray(); Count = m_array.Length; }
    }

    public class RadialMenuElement : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        public string Name { get; private set; } = "";
        public string SubTitle { get; private set; } = "";
        public string Description { get; private set; } = "";
        public Image Icon;
        public Vector3 LocalPosition;
        public Func<bool> Interact;
        public Func<bool> CloseOnInteract;
        protected void SetTexts(string name, string subTitle, string description) { Name = name ?? ""; SubTitle = subTitle ?? ""; Description = description ?? ""; }
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) { GetComponentInParent<RadialBase>()?.Pick(this); }
        internal void ShowTexts()
        {
            foreach (var (child, text) in new[] { ("Name", Name), ("Sub", SubTitle) })
            {
                Transform t = transform.Find(child);
                if (t == null) { t = new GameObject(child, typeof(RectTransform)).transform; t.SetParent(transform, false); t.gameObject.AddComponent<TMPro.TextMeshProUGUI>(); }
                t.GetComponent<TMPro.TMP_Text>().text = text;
            }
        }
        protected void MakeIcon(Sprite sprite)
        {
            if (Icon == null) { var go = new GameObject("Icon", typeof(RectTransform)); go.transform.SetParent(transform, false); Icon = go.AddComponent<Image>(); }
            Icon.sprite = sprite;
        }
    }

    public struct EmoteDataMapping
    {
        public Emotes Emote;
        public Sprite Sprite;
        public string LocaString;
    }

    public class EmoteElement : RadialMenuElement
    {
        public Emotes m_emote;
        public void Init(EmoteDataMapping data)
        {
            m_emote = data.Emote;
            SetTexts(Localization.instance.Localize(data.LocaString ?? ""), "", "");
            MakeIcon(data.Sprite);
            // The picked emote starts on the local player: sitting, dancing and resting last until stopped, the others play once.
            Interact = () => { Player.m_localPlayer?.StartEmote(m_emote.ToString().ToLowerInvariant(), !(m_emote == Emotes.Sit || m_emote == Emotes.Dance || m_emote == Emotes.Relax || m_emote == Emotes.Rest)); return true; };
            CloseOnInteract = () => true;
        }
    }

    public class GroupElement : RadialMenuElement
    {
        public IRadialConfig m_config, m_backConfig;
        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            m_config = config; m_backConfig = backConfig;
            SetTexts(config.LocalizedName, "", "");
            MakeIcon(config.Sprite);
            Interact = () => { radial.Open(config); return true; };
            CloseOnInteract = () => false;
        }
    }

    public class RadialDataSO : ScriptableObject
    {
        public EmoteElement EmoteElement;
        public GroupElement GroupElement;
    }

    public static class RadialData
    {
        static RadialDataSO s_so;
        public static RadialDataSO SO
        {
            get
            {
                if (s_so != null) return s_so;
                s_so = ScriptableObject.CreateInstance<RadialDataSO>();
                s_so.EmoteElement = Prefab<EmoteElement>("EmoteElement");
                s_so.GroupElement = Prefab<GroupElement>("GroupElement");
                return s_so;
            }
        }
        static T Prefab<T>(string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }

    public class RadialBase : MonoBehaviour
    {
        public int MaxElementsPerLayer = 8;
        public float m_radius = 120f;
        public IRadialConfig CurrentConfig { get; private set; }
        public bool Active { get; private set; }
        readonly RadialArray<RadialMenuElement> m_elements = new RadialArray<RadialMenuElement>();
        RadialMenuElement m_lastUsed;

        public void Open(IRadialConfig config)
        {
            Active = true;
            CurrentConfig = config;
            config.InitRadialConfig(this);
        }

        public void Close()
        {
            Active = false;
            foreach (RadialMenuElement e in m_elements.GetArray) if (e != null) Destroy(e.gameObject);
            m_elements.Set(new List<RadialMenuElement>());
        }

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            foreach (RadialMenuElement e in m_elements.GetArray) if (e != null && !elements.Contains(e)) Destroy(e.gameObject);
            m_elements.Set(elements);
            foreach (RadialMenuElement e in elements) { e.transform.SetParent(transform, false); e.gameObject.SetActive(true); }
            SetRadialLayout();
            foreach (RadialMenuElement e in m_elements.GetArray) if (e != null) e.ShowTexts();
        }

        void SetRadialLayout()
        {
            RadialMenuElement[] a = m_elements.GetArray;
            int cap = Mathf.Max(1, MaxElementsPerLayer);
            for (int i = 0; i < m_elements.Count; i++)
            {
                if (a[i] == null) continue;
                int layer = i / cap, onLayer = Mathf.Min(cap, m_elements.Count - layer * cap);
                float angle = (i % cap) * Mathf.PI * 2f / onLayer, r = m_radius * (layer + 1);
                a[i].LocalPosition = new Vector3(Mathf.Sin(angle) * r, Mathf.Cos(angle) * r, 0f);
                a[i].transform.localPosition = a[i].LocalPosition;
            }
        }

        public void Pick(RadialMenuElement e) { Pick(Array.IndexOf(m_elements.GetArray, e)); }
        public void Pick(int index)
        {
            if (index < 0 || index >= m_elements.Count || m_elements.GetArray[index] == null) return;
            RadialMenuElement e = m_lastUsed = m_elements.GetArray[index];
            e.Interact?.Invoke();
            if (e.CloseOnInteract == null || e.CloseOnInteract()) Close();
        }
    }

    public class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => Localization.instance.Localize("$radial_main");
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            AddEmoteGroup(radial, elements);
            radial.ConstructRadial(elements);
        }

        void AddEmoteGroup(RadialBase radial, List<RadialMenuElement> elements)
        {
            foreach (Emotes emote in Enum.GetValues(typeof(Emotes)))
            {
                EmoteElement e = Instantiate(RadialData.SO.EmoteElement);
                e.gameObject.name = "Emote_" + emote;
                e.Init(new EmoteDataMapping { Emote = emote, LocaString = "$emote_" + emote.ToString().ToLowerInvariant() });
                elements.Add(e);
            }
        }
    }
}
