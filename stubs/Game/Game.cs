// Stand-in for the game's session object: started with the world, it spawns the local player on its first
// frame; destroyed when the world closes.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public Vector3 m_spawnPoint = new Vector3(0f, 35f, 0f);
    private bool m_playerSpawned;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void Update()
    {
        if (m_playerSpawned) return;
        m_playerSpawned = true;
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), m_spawnPoint, Quaternion.identity);
        Player.m_localPlayer = go.GetComponent<Player>();
        Player.m_localPlayer.OnSpawned();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
