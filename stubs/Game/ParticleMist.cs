// Stand-in for the game's misty-biome mist: the one instance and its emission settings.
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist m_instance;
    public float m_localEmission = 50f;
    public float m_distantEmissionMax = 20f;
    public float m_emissionMax = 100f;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}
