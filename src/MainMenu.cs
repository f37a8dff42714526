/*
 * Builds the start-up menu: its buttons open sibling menus through manager.clManager, start a
 * single-player session, or quit. On Initialize it downloads a version string and a news text with
 * two coroutines. The version is compared with manager.version to flag an outdated client, and the
 * news is shown as UTF-8 text. Closing this menu destroys it without opening anything else.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class MainMenu : Menu {

    // Interface
    [SerializeField] GameObject serversMenu;
    [SerializeField] GameObject controlsMenu;
    [SerializeField] GameObject settingsMenu;
    [SerializeField] GameObject creditsMenu;
    [SerializeField] Text newsText;
    [SerializeField] Text versionText;

    public void Multiplayer () {
        manager.clManager.ShowMenu (serversMenu);
    }

    public void Singleplayer () {
        // Started on manager rather than on this menu, because CloseMenu below destroys this
        // object and Unity stops coroutines running on a destroyed object.
        manager.StartCoroutine (manager.clManager.ConnectLocalHostDelay ());
        // Launches a separate process of the application, passing the three argument strings
        // joined by single spaces.
        Process.Start (manager.applicationName, manager.batchmodeArgument + " " + manager.singleplayerArgument + " " + manager.nographicsArgument);
        CloseMenu ();
    }

    public void Controls () {
        manager.clManager.ShowMenu (controlsMenu);
    }

    public void Settings () {
        manager.clManager.ShowMenu (settingsMenu);
    }

    public void Credits () {
        manager.clManager.ShowMenu (creditsMenu);
    }

    public void Quit () {
        Application.Quit ();
    }

    public override void Initialize (ShManager manager, params object[] args) {
        base.Initialize (manager, args);

        StartCoroutine (GetVersion ());

        StartCoroutine (GetNews ());
    }

    public string RandomURL (string url) {
        // Makes each request URL differ by appending a random number from 1000000 to 7999999, so
        // url becomes url?p=4321987, for example.
        return url + "?p=" + UnityEngine.Random.Range (1000000, 8000000);
    }

    IEnumerator GetNews () {
        using (WWW www = new WWW (RandomURL (manager.newsURL))) {
            yield return www;
            newsText.text = string.Empty;
            using (MemoryStream memStream = new MemoryStream (www.bytes)) {
                newsText.text = Encoding.UTF8.GetString (memStream.ToArray ());
            }
        }
    }

    IEnumerator GetVersion () {
        using (WWW www = new WWW (RandomURL (manager.versionURL))) {
            yield return www;
            using (MemoryStream memStream = new MemoryStream (www.bytes)) {
                var serverVersion = Encoding.UTF8.GetString (memStream.ToArray ()).Trim ();
                // A body that is empty after trimming, such as after a failed download, counts as
                // up to date. For example, a body of "1.2\n" matches a manager.version of "1.2"
                // and shows v1.2.
                if (!string.IsNullOrEmpty (serverVersion) && serverVersion != manager.version) {
                    manager.clManager.ShowGameMessage ("ERROR: Old Version - Visit gameupdates.example to Update");
                    versionText.text = "MUST UPGRADE";
                    versionText.color = Color.red;
                } else {
                    versionText.text = "v" + manager.version;
                }
            }
        }
    }

    public override void CloseMenu () {
        // Nothing to return to
        DestroyMenu ();
    }
}
