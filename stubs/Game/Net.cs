// Stand-in for the game's networking and console: ZNetView and ZDO as a key-value store, ZNetScene
// with prefabs by name (the placeholder art), and the console, which runs the commands registered on it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Another client's copy of a player shares that player's ZDO; null when the object is not networked.</summary>
    public ZDO m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private Dictionary<string, GameObject> m_namedPrefabs;

    private void Awake()
    {
        instance = this;
        m_namedPrefabs = Art.Prefabs.ToDictionary(p => p.name);
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class Console
{
    public static Console instance = new Console();
    public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();

    public void Print(string text) => System.Console.WriteLine(text);

    /// <summary>A line typed into the console: the command's name, then its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }
        if (Commands.TryGetValue(parts[0], out Action<string[]> run))
        {
            run(parts.Skip(1).ToArray());
        }
        else
        {
            Print("Unknown command: " + parts[0]);
        }
    }
}
