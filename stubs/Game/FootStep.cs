// Stand-in for the game's footsteps: each step of a character plays the effects listed for the ground under it and the way it moves.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum GroundMaterial
    {
        None = 0,
        Default = 1,
        Water = 2,
        Stone = 4,
        Wood = 8,
        Snow = 16,
        Mud = 32,
        Grass = 64,
        GenericGround = 128,
        Metal = 256,
        Tar = 512,
    }

    [Flags]
    public enum MotionType
    {
        Jog = 1,
        Run = 2,
        Sneak = 4,
        Climbing = 8,
        Swimming = 16,
        Land = 32,
        Walk = 64,
    }

    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Jog;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    // Metres walked per step.
    public float m_stepDistance = 1.5f;

    private Character m_character;
    private Vector3 m_lastStep;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_character = GetComponent<Character>();
        m_lastStep = transform.position;
    }

    // A step every m_stepDistance walked; a jump of more than 10 m (a teleport) is no step.
    private void Update()
    {
        float moved = (transform.position - m_lastStep).magnitude;
        if (moved < m_stepDistance) return;
        m_lastStep = transform.position;
        if (moved <= 10f) OnFoot();
    }

    // One step where the character stands: every effect whose ground and motion match is spawned there.
    public void OnFoot()
    {
        GroundMaterial ground = GetGroundMaterial(m_character, transform.position);
        MotionType motion = m_character != null && m_character.InWater() ? MotionType.Swimming : MotionType.Jog;
        foreach (StepEffect e in m_effects)
        {
            if ((e.m_material & ground) == 0 || (e.m_motionType & motion) == 0 || e.m_effectPrefabs == null) continue;
            foreach (GameObject prefab in e.m_effectPrefabs)
                if (prefab != null) Instantiate(prefab, transform.position, Quaternion.identity);
        }
    }

    // The ground's material at a point: water below the surface, else by biome (grass on the Meadows and Plains, mud in the Swamp, stone on the Mountain).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GroundMaterial GetGroundMaterial(Character character, Vector3 point)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point) < ZoneSystem.instance.m_waterLevel - 0.3f)
            return GroundMaterial.Water;
        switch (Heightmap.FindBiome(point))
        {
            case Heightmap.Biome.Meadows:
            case Heightmap.Biome.Plains:
                return GroundMaterial.Grass;
            case Heightmap.Biome.Swamp:
                return GroundMaterial.Mud;
            case Heightmap.Biome.Mountain:
                return GroundMaterial.Stone;
            case Heightmap.Biome.BlackForest:
            case Heightmap.Biome.Mistlands:
                return GroundMaterial.GenericGround;
            default:
                return GroundMaterial.Default;
        }
    }
}
