/*
 * One rebindable key action whose binding persists in PlayerPrefs under functionName: GetPrefKey
 * reads a stored binding, SetKey applies and stores one, and SetDefault restores one from a
 * default map.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class KeyInput
{

    public Key index;
    public string functionName;
    public KeyCode key;
    public bool repeat;
    public bool editable;

    public KeyInput(Key index, string functionName, bool repeat, bool editable)
    {
        this.index = index;
        this.functionName = functionName;
        this.repeat = repeat;
        this.editable = editable;
    }

    /// <summary>
    /// Assigns only the out parameter; the key field stays unchanged until SetKey is called.
    /// </summary>
    public bool GetPrefKey(out KeyCode key)
    {
        if (PlayerPrefs.HasKey(functionName))
        {
            key = (KeyCode)PlayerPrefs.GetInt(functionName);
            return true;
        }
        key = KeyCode.None;
        return false;
    }

    public void SetKey(KeyCode key)
    {
        this.key = key;
        PlayerPrefs.SetInt(functionName, (int)key);
    }

    public void SetDefault(Dictionary<Key, KeyCode> defaultMap)
    {
        // Here out key writes the field itself; an index missing from the map leaves the action
        // unbound as KeyCode.None.
        if (!defaultMap.TryGetValue(index, out key))
            key = KeyCode.None;
        PlayerPrefs.SetInt(functionName, (int)key);
    }

}
