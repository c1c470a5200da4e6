// Stand-in for the game's session objects: Game (the running world: it sets up the world's
// singletons, spawns the local player and saves the profile), PlayerProfile (a character, saved as
// a small text file), FejdStartup (the main menu: pick a character, start the world), Hud and
// MessageHud (messages go to the console).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PlayerProfile
{
    private string m_playerName;
    private readonly List<string> m_inventory = new List<string>();

    public PlayerProfile(string name)
    {
        m_playerName = name;
    }

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerName.GetStableHashCode() & 0x7fffffffL;

    /// <summary>Folder the characters are saved in, under the working folder.</summary>
    public static string GetCharacterFolder() => Path.Combine(Directory.GetCurrentDirectory(), "characters");

    /// <summary>Takes the player's carried items into the profile.</summary>
    public void SavePlayerData(Player player)
    {
        m_inventory.Clear();
        if (player == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            m_inventory.Add((item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + " " + item.m_stack
                + " " + item.m_quality + (item.m_equipped ? " equipped" : ""));
    }

    /// <summary>Writes characters/NAME.fch: the name, then one carried item per line.</summary>
    public bool SavePlayerToDisk()
    {
        Directory.CreateDirectory(GetCharacterFolder());
        List<string> lines = new List<string> { m_playerName };
        lines.AddRange(m_inventory);
        File.WriteAllLines(Path.Combine(GetCharacterFolder(), m_playerName + ".fch"), lines);
        return true;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        List<PlayerProfile> profiles = new List<PlayerProfile>();
        if (!Directory.Exists(GetCharacterFolder())) return profiles;
        foreach (string file in Directory.GetFiles(GetCharacterFolder(), "*.fch"))
        {
            string[] lines = File.ReadAllLines(file);
            if (lines.Length > 0 && lines[0].Length > 0) profiles.Add(new PlayerProfile(lines[0]));
        }
        profiles.Sort((a, b) => string.CompareOrdinal(a.GetName(), b.GetName()));
        return profiles;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private static PlayerProfile m_profile;

    public int m_worldSeed = 1717;

    internal static PlayerProfile SelectedProfile => m_profile;

    /// <summary>The character the next world starts with.</summary>
    public static void SetProfile(PlayerProfile profile)
    {
        m_profile = profile;
    }

    // The world's singletons and the main camera live beside the game.
    private void Awake()
    {
        instance = this;
        if (m_profile == null) m_profile = new PlayerProfile("Stranger");
        WorldGenerator.Initialize(m_worldSeed);
        if (GetComponent<ZoneSystem>() == null) gameObject.AddComponent<ZoneSystem>();
        if (GetComponent<EnvMan>() == null) gameObject.AddComponent<EnvMan>();
        if (GetComponent<ClutterSystem>() == null) gameObject.AddComponent<ClutterSystem>();
        if (GetComponent<Hud>() == null) gameObject.AddComponent<Hud>();
        if (GetComponent<MessageHud>() == null) gameObject.AddComponent<MessageHud>();
        if (Camera.main == null)
        {
            GameObject cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(transform, false);
            cam.transform.localPosition = new Vector3(0f, 40f, -4f);
            cam.AddComponent<Camera>();
        }
    }

    private void Start()
    {
        if (Player.m_localPlayer == null) SpawnPlayer(Vector3.zero);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Puts the profile's character into the world on the ground at the point and makes it the local player.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return null;
        if (ZoneSystem.instance != null) spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        GameObject go = Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_profile.GetPlayerID(), m_profile.GetName());
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        m_profile.SavePlayerData(Player.m_localPlayer);
        m_profile.SavePlayerToDisk();
        Debug.Log("Game: profile " + m_profile.GetName() + " saved.");
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;

    // The saved characters; the one last chosen (if any) is listed too and selected.
    private void Awake()
    {
        instance = this;
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        m_profileIndex = 0;
        PlayerProfile last = Game.SelectedProfile;
        if (last == null) return;
        m_profileIndex = m_profiles.FindIndex(p => p.GetName() == last.GetName());
        if (m_profileIndex >= 0) return;
        m_profiles.Add(last);
        m_profileIndex = m_profiles.Count - 1;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The start button of the character screen: the selected character will play.</summary>
    public void OnCharacterStart()
    {
        if (m_profiles == null || m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) return;
        Game.SetProfile(m_profiles[m_profileIndex]);
        Debug.Log("FejdStartup: character " + m_profiles[m_profileIndex].GetName() + " selected.");
    }

    /// <summary>The start button of the world screen: leaves the menu for the game.</summary>
    public void OnWorldStart()
    {
        Debug.Log("FejdStartup: starting the world.");
        // The databases are loaded once; a menu that already has them keeps them.
        GameObject main = ZNetScene.instance != null ? ZNetScene.instance.gameObject : new GameObject("_GameMain");
        if (ZNetScene.instance == null) main.AddComponent<ZNetScene>();
        if (ObjectDB.instance == null) main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        Destroy(gameObject);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Shows a message: here it is written to the console.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        Console.WriteLine("[" + type + "] " + text + (amount > 0 ? " x" + amount : ""));
    }
}
