/*
 * Holds one timed record: a time, an Ev type, a string argument and an integer value.
 */
namespace WeldaVex
{
    internal struct Entry
    {
        public float Time;
        public Ev Type;
        public string Arg;
        public int Value;
    }
}
