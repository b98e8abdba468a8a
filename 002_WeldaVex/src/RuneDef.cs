/*
 * Plain rune record: id, glyph, display name and the wear kind it belongs to.
 */
namespace WeldaVex;

internal sealed class RuneDef {
  public string Id;
  public string Glyph;
  public string Name;
  public WearKind Kind;

  internal RuneDef(string id, string glyph, string name, WearKind kind) {
    Id = id;
    Glyph = glyph;
    Name = name;
    Kind = kind;
  }
}
