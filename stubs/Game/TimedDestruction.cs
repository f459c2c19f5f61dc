// Stand-in for the game's timed destruction: removes its object m_timeout seconds after it starts.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Start()
    {
        Destroy(gameObject, m_timeout);
    }
}
