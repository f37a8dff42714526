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
        manager.clManager.SendToServer(Channel.Reliable, 45, int.Parse(inputField.text));
        inputField.text = "0";
    }

    public void Withdraw()
    {
        manager.clManager.SendToServer(Channel.Reliable, 46, int.Parse(inputField.text));
        inputField.text = "0";
    }
}
