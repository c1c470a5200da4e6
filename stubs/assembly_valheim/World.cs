// Stand-in for the game's world pieces: the terrain generator (WorldGenerator, Heightmap biomes),
// the zone system (ground height, water level), the environment manager (debug time of day, wind),
// grass (ClutterSystem) and the Wisplight's mist clearer (Demister).
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

/// <summary>The world's shape: rolling land above the sea, biomes in rings and sectors round the centre.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly int m_seed;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
    }

    public static void Initialize(int seed)
    {
        instance = new WorldGenerator(seed);
    }

    private float Phase => (m_seed % 1000) * 0.01f;

    public float GetHeight(float wx, float wz)
    {
        Heightmap.Biome biome = GetBiome(wx, wz);
        float baseHeight = biome == Heightmap.Biome.Swamp ? 31.6f : biome == Heightmap.Biome.Mountain ? 80f : 36f;
        return baseHeight + 2f * Mathf.Sin(wx / 173f + Phase) * Mathf.Cos(wz / 211f - Phase);
    }

    /// <summary>Meadows near the centre, then a ring of sectors, then the far north and south.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r < 1000f) return Heightmap.Biome.Meadows;
        if (r > 10000f) return Heightmap.Biome.Ocean;
        if (r > 8000f) return wy > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        float angle = Mathf.Atan2(wy, wx) * Mathf.Rad2Deg + 180f + (r < 4000f ? 0f : 30f);
        int sector = (int)(angle / 60f) % 6;
        switch (sector)
        {
            case 0: return Heightmap.Biome.BlackForest;
            case 1: return Heightmap.Biome.Swamp;
            case 2: return Heightmap.Biome.Mountain;
            case 3: return Heightmap.Biome.Plains;
            case 4: return Heightmap.Biome.Mistlands;
            default: return Heightmap.Biome.BlackForest;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The whole world is generated on demand, so every zone counts as loaded.</summary>
    public bool IsZoneLoaded(Vector3 point) => WorldGenerator.instance != null;

    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>Wind direction turns once round in this many seconds.</summary>
    public float m_windPeriod = 600f;

    private bool m_debugTimeOfDay;
    private float m_debugTime = 0.5f;
    private string m_debugEnv = "";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetWindDir()
    {
        float a = Time.time / m_windPeriod * Mathf.PI * 2f;
        return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetWindIntensity()
    {
        return 0.5f + 0.25f * Mathf.Sin(Time.time * 0.05f);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    /// <summary>Parent of all grass patches.</summary>
    private GameObject m_grassRoot;

    private void Awake()
    {
        instance = this;
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>Clears the mist within its force field's reach.</summary>
public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    private void Awake()
    {
        if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>();
    }
}
