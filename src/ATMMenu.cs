/*
 * Moves money between the bank and cash on hand. Deposit and Withdraw send the parsed amount to
 * the server. UpdateBalance shows the bank figure it is given beside the cash count it reads from
 * the local player.
 */
using UnityEngine;
using UnityEngine.UI;

public class ATMMenu : Menu
{
    [SerializeField]
    private InputField inputField;
    [SerializeField]
    private Text bankBalanceText;
    [SerializeField]
    private Text cashBalanceText;

    public void UpdateBalance(int bankBalance)
    {
        bankBalanceText.text = "$" + bankBalance.ToString();
        int cashBalance = manager.clManager.myPlayer.MyMoneyCount();
        cashBalanceText.text = "$" + cashBalance.ToString();
    }

    public void Deposit()
    {
        int amount;
        // Text that does not parse as an int sends nothing, and the field is reset to "0" either
        // way.
        if (int.TryParse(inputField.text, out amount))
            manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Deposit, amount);
        inputField.text = "0";
    }

    public void Withdraw()
    {
        int amount;
        if (int.TryParse(inputField.text, out amount))
            manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Withdraw, amount);
        inputField.text = "0";
    }
}
