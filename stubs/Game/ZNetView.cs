// Stand-in for the game's link between a scene object and its networked data: the ZDO is made on Awake,
// owned by this machine.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public ZDO GetZDO() { return m_zdo; }

    public void Destroy()
    {
        m_zdo = null;
        Object.Destroy(gameObject);
    }
}
