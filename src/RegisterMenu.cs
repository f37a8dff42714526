/*
 * Lets a new player pick a skin from the manager's skin prefabs and one option for each of that
 * skin's wearable slots, showing each choice's name, then asks the server to create the character.
 * Confirm sends the game version, the skin index, the username, a hash of the password and one
 * option index per slot.
 */
using UnityEngine;
using UnityEngine.UI;

public class RegisterMenu : CredentialMenu
{
    [SerializeField]
    private Text skinText;
    [SerializeField]
    private Text[] wearableTexts;

    private int skinIndex;
    private ShPlayer skin;
    private byte[] wearableIndices;

    public override void Initialize(ShManager manager, params object[] args)
    {
        base.Initialize(manager, args);
        SetSkin(0);
    }

    /// <summary>
    /// Cycles through manager.skinPrefabs; each skin starts on its first option of every wearable.
    /// </summary>
    public void NextSkin()
    {
        SetSkin((skinIndex + 1) % manager.skinPrefabs.Length);
    }

    /// <summary>
    /// Cycles the skin's options for one WearableType; the byte sent is the option's index.
    /// </summary>
    public void NextWearable(int type)
    {
        int count = skin.wearableOptions[type].options.Length;

        if (count > 0)
        {
            // Wraps around: with 3 options, index 2 becomes (2 + 1) % 3 = 0. A slot with no
            // options is never advanced.
            wearableIndices[type] = (byte)((wearableIndices[type] + 1) % count);
            ShowWearable(type);
        }
    }

    private void SetSkin(int index)
    {
        skinIndex = index;
        skin = manager.skinPrefabs[index].GetComponent<ShPlayer>();
        skinText.text = skin.name;
        // A new array is all zeros, so every slot starts on its first option and earlier picks are
        // dropped; its length follows the new skin's slot count, and wearableTexts needs at least
        // that many labels.
        wearableIndices = new byte[skin.wearableOptions.Length];

        for (int type = 0; type < wearableIndices.Length; type++)
        {
            ShowWearable(type);
        }
    }

    private void ShowWearable(int type)
    {
        ShWearable[] options = skin.wearableOptions[type].options;
        // A slot with no options shows an empty label instead of indexing an empty array.
        wearableTexts[type].text = options.Length > 0 ? options[wearableIndices[type]].itemName : string.Empty;
    }

    public override void Confirm()
    {
        base.Confirm();
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.CreateCharacter, manager.version, (byte)skinIndex, usernameField.text, Animator.StringToHash(passwordField.text), wearableIndices);
    }
}
