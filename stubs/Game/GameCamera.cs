// Stand-in for the game's camera: it stays at the local player's eyes.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.transform.position + Vector3.up * 1.8f;
        transform.localRotation = p.transform.localRotation;
    }
}
