// Stand-in for the game's water volume: an area of water whose surface renderer's bounds give its extent, with a flat surface.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_waterSurface == null) m_waterSurface = GetComponentInChildren<MeshRenderer>();
    }

    // The water level at a point (no waves here).
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        return m_waterSurface != null ? m_waterSurface.transform.position.y : transform.position.y;
    }
}
