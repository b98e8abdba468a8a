using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// The man we are making, drawn into a picture.
    /// </summary>
    internal sealed class NpcPreview : MonoBehaviour
    {
        internal const int W = 360, H = 480;

        internal static int Shot;   // which part of the man the picture shows
        internal static float Yaw;
        internal static readonly string[] Shots = { "Усе тіло", "Пояс", "Обличчя" };

        internal static string Problem = "";

        private int _layer = -1;

        // It stands on its OWN stage, nowhere near the player — even for one frame
        // this person must never be in view of the real game.
        private static readonly Vector3 Stage = new Vector3(200f, 9300f, 0f);
        private static readonly Color Back = new Color(0.16f, 0.17f, 0.19f, 1f);

        private static NpcPreview _inst;
        private static NpcDef _def;
        private Camera _cam;
        private RenderTexture _rt;
        private GameObject _body;
        private VisEquipment _vis;
        private static float _wanted = -100f;

        internal static Texture Picture => _inst != null ? (Texture)_inst._rt : null;

        /// <summary>
        /// Every call starts a new window: drawing stops 0.3 s after the last call, and the object
        /// goes 5 s after it.
        /// </summary>
        internal static void Want(NpcDef d)
        {
            _def = d;
            _wanted = Time.unscaledTime;
            if (_inst == null)
            {
                var go = new GameObject("RavenWatch_NpcPreview");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<NpcPreview>();
            }
        }

        private void Awake()
        {
            transform.position = Stage;
            // Its own layer, so the body can be shown without the rest of the game in it.
            _layer = RavenFx.FreeLayer();
            // With no free layer there is no texture, camera or body, and LateUpdate returns at
            // once because _vis and _cam stay null.
            if (_layer < 0) { Problem = "Немає вільного шару для картинки."; return; }
            Problem = "";

            _rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32);
            _rt.antiAliasing = 2;
            _rt.Create();

            var camGo = new GameObject("cam");
            _cam = camGo.AddComponent<Camera>();
            _cam.transform.SetParent(transform, false);
            // Kept disabled so it never draws on its own; Render() is called only while a picture
            // is wanted.
            _cam.enabled = false;               // it is drawn by hand
            _cam.targetTexture = _rt;
            _cam.cullingMask = 1 << _layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Back;
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 50f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            // Three lamps from three sides, so the face is not in shadow.
            Lamp(1.1f, Color.white, Quaternion.Euler(35f, 160f, 0f));
            Lamp(0.55f, new Color(0.8f, 0.85f, 1f), Quaternion.Euler(20f, -30f, 0f));
            Lamp(0.45f, Color.white, Quaternion.Euler(-20f, 0f, 0f));

            MakeBody();
        }

        private void Lamp(float power, Color c, Quaternion turn)
        {
            var go = new GameObject("lamp");
            go.transform.SetParent(transform, false);
            go.transform.rotation = turn;
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = power;
            l.color = c;
            // Each lamp lights only the preview layer, so it does not brighten the world, and the
            // world's lights are left out of the picture mask.
            l.cullingMask = 1 << _layer;
            l.shadows = LightShadows.None;
        }

        private void MakeBody()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("RavenWatch_npc_human") : null;
            if (prefab == null) { Problem = "Тіла NPC ще нема (світ не завантажений)."; return; }

            // The copy is not switched on until it is fully set up: on Awake the engine
            // would register it as a real man standing in the world.
            var holder = new GameObject("body");
            // Parented under a disabled holder, so the copy's Awake and OnEnable wait until it has
            // been stripped down.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            _body = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            _body.transform.localPosition = Vector3.zero;
            _body.transform.localRotation = Quaternion.identity;

            // Anything that is not drawing is taken off before we are done.
            // A few goes, because a script sometimes puts its work off to the end and is
            // not there the first time round.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var bh in _body.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // VisEquipment stays because it dresses the body, and ZNetView stays because
                    // VisEquipment reads through it.
                    if (bh == null || bh is VisEquipment || bh is ZNetView) continue;
                    // MagicaCloth stays: it moves clothes and hair between the bones.
                    string ns = bh.GetType().Namespace ?? "";
                    if (ns.StartsWith("MagicaCloth")) continue;
                    // A script that refuses removal, for example because another component needs
                    // it, is skipped, and the next pass tries it again.
                    try { UnityEngine.Object.DestroyImmediate(bh); } catch { }
                }
            }
            foreach (var c in _body.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var rb in _body.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            // An animator with fireEvents is able to call a script's method the instant
            // it updates, and the scripts are exactly what this copy has had taken from it.
            foreach (var a in _body.GetComponentsInChildren<Animator>(true)) a.fireEvents = false;

            // Not given an id: this is a thing for looking at, and it is never our NPC.
            ZNetView.m_forceDisableInit = true;
            try { holder.SetActive(true); }
            finally { ZNetView.m_forceDisableInit = false; }

            _vis = _body.GetComponent<VisEquipment>();
            if (_vis == null) Problem = "У тіла NPC нема VisEquipment.";
        }

        // Drawn only for a short while after it was asked for: redone every frame
        // it would be the whole cost of this thing.
        private void LateUpdate()
        {
            // Nobody is looking at it: going. It is a man who belongs to no one, and he has
            // to stay out of a save where no one who knows him is coming.
            if (Time.unscaledTime - _wanted > 5f) { UnityEngine.Object.Destroy(gameObject); return; }
            // Past 0.3 s the last picture stays in the texture; nothing is drawn again until Want
            // is called again.
            if (Time.unscaledTime - _wanted > 0.3f || _def == null || _vis == null || _cam == null) return;

            Dress(_def);
            // Run every frame, because dressing can add new child objects that start out on their
            // default layer.
            Layer(_body.transform);
            // The extra 180° turns the body so it faces the camera, which looks along +Z from
            // behind.
            _body.transform.localRotation = Quaternion.Euler(0f, 180f + Yaw, 0f);

            Bounds b = BodyBounds();
            float height = Mathf.Max(1f, b.size.y);
            // Three pictures of the same man: the whole of him, his waist, his face.
            Vector3 focus = Shot == 0 ? b.center
                          : Shot == 1 ? new Vector3(b.center.x, b.max.y - height * 0.30f, b.center.z)
                          :             new Vector3(b.center.x, b.max.y - height * 0.09f, b.center.z);
            float span = Shot == 0 ? height * 1.15f : Shot == 1 ? height * 0.60f : height * 0.22f;
            // Distance at which span fills the 30° vertical view: for a 1.8 m whole-body shot,
            // span is 2.07 and dist is about 3.86 m.
            float dist = span * 0.5f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The camera sits slightly above focus; for the face it is lifted only 2 cm so it
            // looks almost straight on.
            _cam.transform.position = focus + Vector3.back * dist + Vector3.up * (Shot == 2 ? 0.02f : height * 0.05f);
            _cam.transform.rotation = Quaternion.LookRotation(focus - _cam.transform.position, Vector3.up);
            _cam.Render();
        }

        private void Dress(NpcDef d)
        {
            if (d.Odin) return;   // he has nothing to show

            _vis.SetModel(d.Model);
            _vis.SetSkinColor(d.Skin);
            _vis.SetHairColor(d.HairColor);
            _vis.SetHairItem(Hash(d.Hair));
            // A beard is only given to model 0; any other model is sent 0.
            _vis.SetBeardItem(d.Model == 0 ? Hash(d.Beard) : 0);

            int chest = 0, legs = 0, helmet = 0, shoulder = 0, utility = 0, right = 0, left = 0;
            // A later item of the same type overwrites an earlier one, so the last of each type in
            // the list wins.
            foreach (string want in d.Gear)
            {
                var pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(want) : null;
                var drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
                if (!NpcGear.Wearable(drop)) continue;
                int h = StringExtensionMethods.GetStableHashCode(want);
                switch (drop.m_itemData.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Chest: chest = h; break;
                    case ItemDrop.ItemData.ItemType.Legs: legs = h; break;
                    case ItemDrop.ItemData.ItemType.Helmet: helmet = h; break;
                    case ItemDrop.ItemData.ItemType.Shoulder: shoulder = h; break;
                    case ItemDrop.ItemData.ItemType.Utility: utility = h; break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Torch:
                    case ItemDrop.ItemData.ItemType.Tool:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                        right = h; break;
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Shield:
                        left = h; break;
                }
            }
            _vis.SetChestItem(chest);
            _vis.SetLegItem(legs);
            _vis.SetHelmetItem(helmet);
            _vis.SetShoulderItem(shoulder, 0, 0);
            _vis.SetUtilityItem(utility);
            _vis.SetRightItem(right, 0);
            _vis.SetLeftItem(left, 0, 0);

            var persona = NpcPersona.OfTemplate(d);
            // Only rescaled when the height really changed, so the body is not set every frame.
            if (Mathf.Abs(_body.transform.localScale.y - persona.Height) > 0.001f)
                _body.transform.localScale = Vector3.one * persona.Height;
            BodyBuild.Set(_vis, persona.Build);
        }

        private static int Hash(string item)
        {
            // An unknown or empty item name gives 0, which clears that slot rather than handing
            // over a hash of nothing.
            if (string.IsNullOrEmpty(item) || ObjectDB.instance == null
                || ObjectDB.instance.GetItemPrefab(item) == null) return 0;
            return StringExtensionMethods.GetStableHashCode(item);
        }

        private void Layer(Transform t)
        {
            if (t.gameObject.layer != _layer) t.gameObject.layer = _layer;
            for (int i = 0; i < t.childCount; i++) Layer(t.GetChild(i));
        }

        // Where to point the camera. The body's own visuals, not its collider: the
        // collider is the same for every man.
        private Bounds BodyBounds()
        {
            Vector3 feet = _body.transform.position;
            // The fallback box is a 1.8 m tall man standing at the feet; it is used when no
            // renderer is enabled.
            var b = new Bounds(feet + Vector3.up * 0.9f, new Vector3(0.5f, 1.8f, 0.5f));
            bool any = false;
            foreach (var r in _body.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (r == null || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // Do not size the picture off bounds no man could have.
            if (b.size.y > 3f || b.size.y < 0.8f)
                b = new Bounds(feet + Vector3.up * 0.9f, new Vector3(0.5f, 1.8f, 0.5f));
            return b;
        }

        private void OnDestroy()
        {
            // The texture is released and destroyed here, so every new instance makes its own.
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            if (_inst == this) _inst = null;
        }
    }
}
