// Stand-in for Valheim's Interactable, Hoverable, IDestructible and DestructibleType (no engine here): what the player can use, hover or hit.
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface IDestructible { void Damage(HitData hit); DestructibleType GetDestructibleType(); }
[System.Flags] public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
