using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main player's readout: health, armor, wanted level, the StatsIndex stats, the ammo of the
/// item in hand and the crosshairs.
/// </summary>
public class HUD : MonoBehaviour
{
    [SerializeField]
    private Text healthText;
    [SerializeField]
    private RectTransform healthBar;
    [SerializeField]
    private Text armorText;
    [SerializeField]
    private Text wantedText;
    [SerializeField]
    private Text ammoText;
    [SerializeField]
    private Text[] statTexts;
    [SerializeField]
    private Image crosshairs;

    private ShPlayer player;
    private ShEquipable shownEquipable;
    private float shownHealth = -1f;
    private float shownArmor = -1f;
    private int shownWanted = -1;

    public void Initialize(ShPlayer player)
    {
        this.player = player;
        Reset();
    }

    /// <summary>
    /// Texts are rewritten only when the value they show has changed.
    /// </summary>
    private void Update()
    {
        if (player.health != shownHealth)
        {
            shownHealth = player.health;
            healthText.text = Mathf.CeilToInt(shownHealth).ToString();
            healthBar.localScale = new Vector3(Mathf.Clamp01(shownHealth / player.maxStat), 1f, 1f);
        }
        if (player.armorLevel != shownArmor)
        {
            shownArmor = player.armorLevel;
            armorText.text = Mathf.RoundToInt(shownArmor).ToString();
        }
        if (player.wantedLevel != shownWanted)
        {
            shownWanted = player.wantedLevel;
            wantedText.text = new string('*', shownWanted);
        }
        // Switching items changes what the ammo text counts.
        if (player.curEquipable != shownEquipable)
        {
            UpdateHUDAmmo();
        }
    }

    /// <summary>
    /// Value is the stat's fill from 0 to 1, shown as a percentage.
    /// </summary>
    public void UpdateStat(byte index, float value)
    {
        statTexts[index].text = Mathf.RoundToInt(value * 100f) + "%";
    }

    /// <summary>
    /// After a camera change: crosshairs only in first person, at rest scale.
    /// </summary>
    public void Reset()
    {
        crosshairs.gameObject.SetActive(player.manager.mainCamera.cameraMode == CameraMode.FirstPerson);
        ScaleCrosshairs(1f);
        UpdateHUDAmmo();
    }

    /// <summary>
    /// Recoil spreads the crosshairs; 1 is at rest.
    /// </summary>
    public void ScaleCrosshairs(float scale)
    {
        crosshairs.transform.localScale = new Vector3(scale, scale, 1f);
    }

    public void UpdateHUDAmmo()
    {
        shownEquipable = player.curEquipable;
        ShUsable usable = shownEquipable as ShUsable;
        ammoText.text = usable ? usable.GetAmmoString() : string.Empty;
    }
}
