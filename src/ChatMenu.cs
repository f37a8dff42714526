/*
 * Initialize focuses the input field and starts a coroutine that waits for Submit. The coroutine
 * sends any non-empty text as a local or global message, depending on the player's typing state,
 * then destroys the menu, which resets that state to None.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ChatMenu : Menu
{
    [SerializeField]
    private InputField inputField;

    public override void Initialize(ShManager manager, params object[] args)
    {
        base.Initialize(manager, args);
        manager.clManager.eventSystem.SetSelectedGameObject(inputField.gameObject);
        StartCoroutine(ChatInput());
    }

    public override void DestroyMenu()
    {
        manager.clManager.myPlayer.clPlayer.typingState = TypingState.None;
        base.DestroyMenu();
    }

    private IEnumerator ChatInput()
    {
        while (true)
        {
            // Yields before each check, so Submit is first tested on the frame after Initialize
            // and then once per frame.
            yield return null;
            if (Input.GetButtonDown("Submit"))
            {
                if (inputField.text.Length > 0)
                {
                    // The text is shown on this client at once as well as sent; the typing state
                    // picks both the display call and the packet type.
                    if (manager.clManager.myPlayer.clPlayer.typingState == TypingState.Local)
                    {
                        manager.clManager.ShowGameMessage(inputField.text);
                        manager.clManager.SendToServer(Channel.Unsequenced, (byte)Packets.LocalMessage, inputField.text);
                    }
                    else
                    {
                        manager.clManager.ShowChatMessage(manager.clManager.myPlayer, inputField.text);
                        manager.clManager.SendToServer(Channel.Unsequenced, (byte)Packets.GlobalMessage, inputField.text);
                    }
                }
                // An empty submit still closes the menu without sending anything.
                DestroyMenu();
                break;
            }
        }
    }
}
