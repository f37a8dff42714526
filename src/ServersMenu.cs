/*
 * Downloads a binary server list, pings up to three servers at a time, and adds a button for each
 * server once its ping ends or times out. The download, stream and reader are kept in fields so
 * that OnDestroy can release them, along with any pending pings, if the menu closes mid-download.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using UnityEngine;

public class ServersMenu : ListMenu {

    WWW www;
    MemoryStream memStream;
    BinaryReader reader;
    HostData[] hostList;
    List<Ping> serverPings = new List<Ping> ();

    public override void FillButtons (params object[] args) {
        StartCoroutine (GetServerlist ());
    }

    public void RefreshHosts () {
        Refill ();
    }

    public void Localhost () {
        manager.clManager.DestroyCurrentMenu ();
        manager.clManager.ConnectToServer (manager.localHost);
    }

    void OnGUI () {
        // An unlabeled 6 by 6 pixel button in the top-left corner calls manager.InitializeServer.
        if (GUI.Button (new Rect (0, 0, 6, 6), string.Empty)) {
            manager.InitializeServer ();
        }
    }

    IEnumerator PingServer (ServerInfo serverInfo) {
        // Drops the first seven characters of the address before pinging.
        var serverPing = new Ping (serverInfo.address.Substring (7));
        serverPings.Add (serverPing);
        serverInfo.ping = 3000;
        // The starting value of 3000 doubles as a three-second timeout, and it stays as the ping
        // if no reply arrives in time.
        var endTime = Time.time + serverInfo.ping * .001f;
        while (Time.time < endTime) {
            if (serverPing.isDone) {
                serverInfo.ping = serverPing.time;
                break;
            }
            yield return null;
        }
        CreateButton (serverInfo);
        serverPings.Remove (serverPing);
        serverPing.DestroyPing ();
    }

    protected void OnDestroy () {
        if (www != null) {
            www.Dispose ();
        }
        if (memStream != null) {
            memStream.Dispose ();
        }
        if (reader != null) {
            reader.Close ();
        }
        foreach (var serverPing in serverPings) {
            if (serverPing != null) {
                serverPing.DestroyPing ();
            }
        }
    }

    IEnumerator GetServerlist () {
        using (www = new WWW (manager.serverlistURL)) {
            yield return www;
            using (memStream = new MemoryStream (www.bytes)) {
                using (reader = new BinaryReader (memStream)) {
                    while (reader.BaseStream.Position < reader.BaseStream.Length) {
                        // A started PingServer adds its ping to serverPings before its first
                        // yield, so this loop keeps at most three pings pending. Each record is
                        // two strings, two bytes and a boolean.
                        while (serverPings.Count < 3) {
                            var info = new ServerInfo (manager, contentPanel, reader.ReadString (), reader.ReadString (), reader.ReadByte (), reader.ReadByte (), reader.ReadBoolean ());
                            StartCoroutine (PingServer (info));
                            if (reader.BaseStream.Position >= reader.BaseStream.Length) {
                                yield break;
                            }
                            yield return null;
                        }
                        yield return null;
                    }
                }
            }
        }
    }

}
