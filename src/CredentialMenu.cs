/*
 * Shared base for credential forms. Initialize pre-fills the username and password from
 * PlayerPrefs. Confirm disables the button and saves the fields while a subclass sends the
 * request, and Fail re-enables the button and shows failMessage.
 */
using UnityEngine;
using UnityEngine.UI;

public abstract class CredentialMenu : Menu
{
    [SerializeField]
    protected InputField usernameField;
    [SerializeField]
    protected InputField passwordField;
    [SerializeField]
    protected Text helpText;
    [SerializeField]
    protected Button confirmButton;
    [SerializeField]
    protected string failMessage;

    public override void Initialize(ShManager manager, params object[] args)
    {
        base.Initialize(manager, args);

        if (PlayerPrefs.HasKey(manager.usernameKey))
        {
            usernameField.text = PlayerPrefs.GetString(manager.usernameKey);
        }
        else
        {
            // With no stored name the field falls back to a fixed default; with no stored password
            // the field keeps whatever the scene set.
            usernameField.text = "NewGuy";
        }
        if (PlayerPrefs.HasKey(manager.passwordKey))
        {
            passwordField.text = PlayerPrefs.GetString(manager.passwordKey);
        }
    }

    public virtual void Fail()
    {
        helpText.text = failMessage;
        confirmButton.interactable = true;
    }

    public virtual void Confirm()
    {
        helpText.text = "Please Wait...";
        confirmButton.interactable = false;
        // Saved before any request goes out, so the typed values persist even if the attempt
        // fails.
        SaveCredentials();
    }

    public override void CloseMenu()
    {
        // The menu can close before a local player exists, so the typing state is only reset when
        // there is one.
        if (manager.clManager.myPlayer)
        {
            manager.clManager.myPlayer.clPlayer.typingState = TypingState.None;
        }
        base.CloseMenu();
    }

    protected void SaveCredentials()
    {
        PlayerPrefs.SetString(manager.usernameKey, usernameField.text);
        PlayerPrefs.SetString(manager.passwordKey, passwordField.text);
        PlayerPrefs.Save();
    }

    public void Exit()
    {
        manager.clManager.DisconnectSelf();
    }
}
