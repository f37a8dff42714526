/*
 * Lists players as buttons and lets a refresh target a single player. ClearButtons and FillButtons
 * take an optional ShPlayer first argument; with it, only that player's button is removed or
 * created, and without it every button is rebuilt. The admin button is usable only when the local
 * player is an admin.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayersMenu : ListMenu {

    [SerializeField] protected Button adminButton;

    public override void Initialize (ShManager manager, params object[] args) {
        base.Initialize (manager, args);

        adminButton.interactable = manager.clManager.myPlayer.admin;
    }

    public void AdminMenu () {
        manager.clManager.ShowAdminMenu ();
    }

    public void MissionsMenu () {
        manager.clManager.ShowMissionsMenu ();
    }

    public override void ClearButtons (params object[] args) {
        ShPlayer filterTo;
        if (args.Length > 0) {
            // An argument that is not a ShPlayer gives null here, which behaves like no argument.
            filterTo = (args[0] as ShPlayer);
        } else {
            filterTo = null;
        }
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = buttonList.Count - 1; i >= 0; i--) {
            var button = buttonList[i];
            if (filterTo) {
                var playerButton = button as ClPlayerButton;
                if (!playerButton || playerButton.playerInfo.player != filterTo) continue;
            }
            Destroy (button.gameObject);
            buttonList.RemoveAt (i);
        }
    }

    public override void FillButtons (params object[] args) {
        ShPlayer filterTo;
        if (args.Length > 0) {
            filterTo = (args[0] as ShPlayer);
        } else {
            filterTo = null;
        }
        foreach (var entity in manager.entities) {
            var player = entity as ShPlayer;
            if (player) {
                if (!filterTo || player == filterTo) {
                    CreateButton (new PlayerInfo (manager, contentPanel, player));
                }
            }
        }
    }

}
