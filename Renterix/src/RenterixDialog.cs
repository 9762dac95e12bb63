using UnityEngine;
using UnityEngine.UI;

//The brand choice / brand recall dialog that RenterixManager's m_dialogPrefab holds
//The game calls RenterixManager.SetBrandChoice(i) or SetBrandRecall(i) with the player's pick
public class RenterixDialog : RenterixDialogBase
{
    public Text m_questionText;

    //Two are used for a choice, four for a recall
    public Image[] m_images = new Image[4];

    public override void Show(Renterix.DialogDoneCallback pfn)
    {
        base.Show(pfn);

        //The base class hides the dialog when it can't be shown
        if (!gameObject.activeSelf)
        {
            return;
        }

        Renterix.RenterixImageData.ImageData[] shown = m_dialogType == BrandDialogType.Choice ? GetRandomBrandChoices() : GetRandomBrandRecalls();
        if (shown == null)
        {
            Hide("No brands available");
            return;
        }

        m_questionText.text = GetLocalizedText();
        for (int i = 0; i < m_images.Length; i++)
        {
            bool bUsed = i < shown.Length;
            if (bUsed)
            {
                m_images[i].sprite = shown[i].imageSprite;
            }
            m_images[i].enabled = bUsed;
        }
    }
}
