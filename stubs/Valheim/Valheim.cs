// Plain stand-in for the Valheim game types the plugin names: the patched stations, sounds, pieces
// and console, and the few types Utils.cs refers to. Nothing sounds; volumes are only numbers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public AudioSource[] m_sfxLoops = new AudioSource[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAudio(float dt) { }
}

public class Smelter : MonoBehaviour
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter() { }
}

public class ZSFX : MonoBehaviour
{
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Plays at the game's own volume, the one the source already has.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        m_audioSource.Play();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
}

public class WearNTear : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Terminal : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        System.Console.WriteLine("Unknown command: " + text);
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>
    /// The text comes back unchanged, so "$piece_..." names stay as written; the game's
    /// Localization replaces such $ tokens with translated words.
    /// </summary>
    public string Localize(string text) => text;
}

public class ObjectDB
{
    public static ObjectDB instance = new ObjectDB();
    /// <summary>
    /// This stub always returns null; the game's ObjectDB returns the item prefab of that name.
    /// </summary>
    public GameObject GetItemPrefab(string name) => null;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public Sprite GetIcon() => null;
    }
}

public struct ZDOID { }

public class Character : MonoBehaviour
{
    public static List<Character> GetAllCharacters() => new List<Character>();
    public ZDOID GetZDOID() => new ZDOID();
}

public class Player : Character
{
    public static List<Player> GetAllPlayers() => new List<Player>();
}

public class ZRpc { }

public class ZNetPeer
{
    public ZRpc m_rpc;
}

public class ZNet
{
    public static ZNet instance = new ZNet();
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>();
}

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();
    public float m_waterLevel;
    private int m_solidRayMask;
}

public class ZNetScene
{
    public static ZNetScene instance = new ZNetScene();
    public GameObject GetPrefab(string name) => null;
}
