/*
 * Single animated entry in the miner ore list, showing an ore sprite and a money value. Show
 * stores the data, fills the text and sprite and triggers the tIn animation. Animation_OnDisplayIn
 * raises onDisplayIn for UIJobComponentJobMiner, and Hide triggers tOut only once until the next
 * Show.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(Animator))]
class UIJobMinerOreDisplay : UIElement
{
    public Action<UIJobMinerOreDisplay> onDisplayIn = null;

    [SerializeField]
    TextMeshProUGUI valueText = null;

    [SerializeField]
    Image gemImage = null;

    [SerializeField]
    MineOreSprite[] mineOreSprites = null;

    [SerializeField]
    [EventRef]
    string addMineSound = "event:/UI/UI_Add_To_MineTotal";

    bool bIsHiding = false;
    Animator animator = null;
    MineJobDataSuccessOre successData = default;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Sets the tIn trigger as the object is disabled, with the animator state kept across the
        // disable.
        if (animator)
        {
            animator.keepAnimatorStateOnDisable = true;
            animator.SetTrigger("tIn");
        }
    }

    public void Show(MineJobDataSuccessOre successData)
    {
        this.successData = successData;

        if (valueText)
        {
            // The money text is hidden when the value is zero or less, but its text is still set.
            valueText.gameObject.SetActive(successData.money > 0);
            valueText.text = successData.money.ToString();
        }

        if (mineOreSprites != null)
        {
            // Picks the sprite whose oreType matches the data's mineOreType.
            Sprite sprite = Array.Find(mineOreSprites, x => x.oreType == successData.mineOreType).sprite;
            if (gemImage)
            {
                gemImage.sprite = sprite;
            }
        }

        Show();
    }

    public void PlaySound()
    {
        RuntimeManager.PlayOneShot(addMineSound);
    }

    public override void Show()
    {
        base.Show();

        bIsHiding = false;
        if (animator)
        {
            animator.keepAnimatorStateOnDisable = true;
            animator.SetTrigger("tIn");
        }
    }

    public override void Hide()
    {
        if (bIsHiding)
        {
            return;
        }
        bIsHiding = true;

        if (animator)
        {
            animator.SetTrigger("tOut");
        }
    }

    public void Animation_OnDisplayIn()
    {
        onDisplayIn?.Invoke(this);
    }

    public MineJobDataSuccessOre GetMineJobDataSuccessOre()
    {
        return successData;
    }
}
