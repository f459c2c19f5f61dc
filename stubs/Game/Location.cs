// Stand-in for the game's location: a placed set piece of the world (ruins and the like).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}
