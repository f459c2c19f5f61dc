// Stand-in for the game's natural objects: trees, logs, rocks and other destructibles (what breaking them shows).
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
}

public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}
