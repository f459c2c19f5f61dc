// Stand-in for the game's creature AI: whether the creature goes after players.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_huntPlayer;

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }
}
