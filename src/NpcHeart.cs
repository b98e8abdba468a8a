using System.Collections.Generic;
using UnityEngine;
namespace WeldaVex
{
    internal sealed class NpcHeart : MonoBehaviour
    {
        internal sealed class Entry { }
        internal sealed class Folk { }
    }
}
