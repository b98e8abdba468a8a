/*
 * A plain data holder: a WearKind, a float array, a flag and five strings that start empty.
 */
namespace WeldaVex;

sealed class StarPassive
{
    public WearKind Kind;
    public float[] V;
    public bool Flat;
    public string Id = "";
    public string Stat = "";
    public string Extra = "";
    public string Words = "";
    public string ExtraWords = "";
}
