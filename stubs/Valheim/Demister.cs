// Stand-in for Valheim's Demister (no engine here): a sphere that clears mist around it.
using UnityEngine;

public class Demister : MonoBehaviour
{
}
