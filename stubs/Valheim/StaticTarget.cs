// Stand-in for Valheim's StaticTarget (no engine here): a thing that monsters may choose to attack, such as a building.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
