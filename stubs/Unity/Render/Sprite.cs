// Stand-in for Unity's Sprite (no engine here): a texture, the rectangle of it, pivot, pixels per unit and border kept.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingRotation { None = 0, Any = 15 }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        public Bounds bounds => new Bounds(new Vector2((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit), new Vector2(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>
        /// extrude and meshType are ignored, so every sprite covers its full rect, whereas Unity
        /// builds a trimmed outline mesh for SpriteMeshType.Tight.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }
}
