using System.Collections.Generic;
using UnityEngine;

public class RenterixDialogBase : MonoBehaviour
{
    public enum BrandDialogType
    {
        None,
        Choice,
        Recall
    }

    Renterix.RenterixImageData.ImageData[] m_choicesShown = null;
    Renterix.RenterixImageData.ImageData[] m_recallsShown = null;
    protected BrandDialogType m_dialogType;
    /// <summary>
    /// Remembers the previous dialog's type so a recall can only follow a choice.
    /// </summary>
    BrandDialogType m_lastType = BrandDialogType.None;

    //Called when the dialog is hidden
    Renterix.DialogDoneCallback m_doneCallback = null;

    // Use this for initialization
    void Start()
    {
        Validate();
    }

    void Validate()
    {
        if (m_choicesShown == null)
        {
            m_choicesShown = new Renterix.RenterixImageData.ImageData[2];
        }
        if (m_recallsShown == null)
        {
            m_recallsShown = new Renterix.RenterixImageData.ImageData[4];
        }
    }

    BrandDialogType ChooseType()
    {
        if (m_lastType == BrandDialogType.Choice)
        {
            // After a choice, recallProbability is the chance of a recall, for example 0.3 gives
            // recall about three times in ten; otherwise a choice is always shown.
            if (Random.value < Renterix.RenterixSender.s_sender.GetConfig().recallProbability)
            {
                return BrandDialogType.Recall;
            }
        }
        return BrandDialogType.Choice;
    }

    public virtual void Show(Renterix.DialogDoneCallback pfn)
    {
        Validate();

        m_dialogType = ChooseType();

        gameObject.SetActive(true);
        // The type is recorded before the online and choice-count checks, so a dialog hidden at
        // once still counts as the last type.
        m_lastType = m_dialogType;

        m_doneCallback = pfn;

        if (!Renterix.RenterixSender.s_sender.IsOnline())
        {
            // Hide runs the done callback, so Show returns here to fire it only once.
            Hide("Renterix dialog only works when online");
            return;
        }

        if (Renterix.RenterixDownloader.s_downloader.GetNumChoices() < 2)
        {
            Hide("Not enough choices available");
        }
    }

    protected string GetLocalizedText()
    {
        if (m_dialogType == BrandDialogType.Choice)
        {
            return Renterix.RenterixSender.s_sender.GetConfig().choiceText;
        }
        else
        {
            return Renterix.RenterixSender.s_sender.GetConfig().recallText;
        }
    }

    public virtual void Hide(string msg)
    {
        gameObject.SetActive(false);
        if (m_doneCallback != null)
        {
            m_doneCallback(msg);
        }
    }

    //Get one of the two image shown for choice
    public Renterix.RenterixImageData.ImageData GetRandomChoiceImageData(int choice)
    {
        // Only indexes 0 and 1 exist because a choice dialog always shows two images.
        if (choice < 0 || choice > 1)
        {
            Debug.Log("Invalid Choice");
            return null;
        }

        return m_choicesShown[choice];
    }

    //Return the possible brand choices or null if they are not available
    protected Renterix.RenterixImageData.ImageData[] GetRandomBrandChoices()
    {
        Renterix.RenterixDownloader.ReplacementImage[] choices = Renterix.RenterixDownloader.s_downloader.GetAvailableChoices();

        if (choices == null)
        {
            return null;
        }

        //Only the choices whose image is in can be shown
        choices = System.Array.FindAll(choices, choice => choice.downloaded);
        if (choices.Length < 2)
        {
            return null;
        }

        //Select two different random choices
        int index0 = Random.Range(0, choices.Length);
        // The offset is between 1 and Length-2 (Range's upper bound is exclusive), so index1 never
        // equals index0; with Length 3 and index0 2, the offset is 1 and index1 is 0.
        int index1 = (index0 + Random.Range(1, choices.Length - 1)) % choices.Length;
        m_choicesShown[0] = Renterix.RenterixImageData.s_imageData.GetImageData(choices[index0].guid);
        m_choicesShown[1] = Renterix.RenterixImageData.s_imageData.GetImageData(choices[index1].guid);

        //Set up the sprites unless they are already set up
        for (int i = 0; i < 2; i++)
        {
            // Sprites are cached on the ImageData, so later dialogs showing the same image reuse
            // them.
            if (m_choicesShown[i].imageSprite == null)
            {
                m_choicesShown[i].imageSprite = Sprite.Create(m_choicesShown[i].texture, new Rect(0f, 0f, m_choicesShown[i].texture.width, m_choicesShown[i].texture.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            }
        }

        return m_choicesShown;
    }

    //Return the possible brand recall choices or null if they are not available
    protected Renterix.RenterixImageData.ImageData[] GetRandomBrandRecalls()
    {
        Renterix.RenterixDownloader.ReplacementImage[] recalls = Renterix.RenterixDownloader.s_downloader.GetAvailableRecalls();

        if (recalls == null)
        {
            return null;
        }

        // Four distinct images are needed: one from the last chosen campaign plus three others.
        if (recalls.Length < 4)
        {
            return null;
        }

        string campaignGuid = Renterix.RenterixManager.GetBrandChoiceLastCampaignGuid();
        if (campaignGuid == null)
        {
            return null;
        }

        //Create a new list of possible brand recalls removing any with the correct campaignGuid or with no image
        List<Renterix.RenterixDownloader.ReplacementImage> otherRecalls = new List<Renterix.RenterixDownloader.ReplacementImage>();
        foreach (Renterix.RenterixDownloader.ReplacementImage recall in recalls)
        {
            if (recall.campaign != campaignGuid && recall.downloaded)
            {
                otherRecalls.Add(recall);
            }
        }
        if (otherRecalls.Count < 3)
        {
            return null;
        }

        //Choose a random index for the correct campaign and fill the rest with other recalls
        int rndIndex = Random.Range(0, 4);
        m_recallsShown = new Renterix.RenterixImageData.ImageData[4];
        // The correct campaign's image is looked up by its 2:1 aspect ratio, the ratio given to
        // every choice and recall image.
        m_recallsShown[rndIndex] = Renterix.RenterixImageData.s_imageData.GetImageDataByCampaignAndAR(campaignGuid,"2:1");
        for (int i = 1; i < 4; i++)
        {
            int randomOtherIndex = Random.Range(0, otherRecalls.Count);

            // The other recalls fill the three slots after rndIndex, wrapping around; with
            // rndIndex 2 they go to 3, 0 and 1.
            int addIndex = (rndIndex + i) % 4;
            m_recallsShown[addIndex] = Renterix.RenterixImageData.s_imageData.GetImageData(otherRecalls[randomOtherIndex].guid);
            // Each picked recall is removed so the same image is not shown twice.
            otherRecalls.Remove(otherRecalls[randomOtherIndex]);
        }

        //Set up the sprites unless they are already set up
        for (int i = 0; i < 4; i++)
        {
            if (m_recallsShown[i].imageSprite == null)
            {
                m_recallsShown[i].imageSprite = Sprite.Create(m_recallsShown[i].texture, new Rect(0f, 0f, m_recallsShown[i].texture.width, m_recallsShown[i].texture.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            }
        }

        return m_recallsShown;
    }


    int m_maxChoiceHistory = 4;
    string m_choiceHistory = "";

    void UpdateChoiceHistory(string guid)
    {
        if (m_choiceHistory != "")
        {
            //Separate out the existing items and only store them if they are less than the fourth item
            string[] items = m_choiceHistory.Split(new char[] { ',' });
            // Keeps at most three old entries so that, with the new guid prepended, the history
            // holds four; the list has a trailing comma, so its last split item is empty.
            float imax = Mathf.Min(m_maxChoiceHistory, items.Length) - 1;
            m_choiceHistory = "";
            for (int i = 0; i < imax; i++)
            {
                m_choiceHistory = m_choiceHistory + items[i] + ",";
            }
        }

        // The newest guid goes first, giving "new,older,oldest,".
        m_choiceHistory = guid + "," + m_choiceHistory;
    }

    //Returns true if the picked image has the right campaign guid
    public bool SetPickedRecall(int index)
    {
        if (m_recallsShown == null)
        {
            Debug.Log("No recalls shown yet");
            return false;
        }
        if (index < 0 || index >= m_recallsShown.Length)
        {
            Debug.Log("Invalid recall index");
            return false;
        }

        if (m_recallsShown.Length != 4)
        {
            Debug.Log("Non 4 length not supported");
            return false;
        }

        string campaignGuid = Renterix.RenterixManager.GetBrandChoiceLastCampaignGuid();
        if (campaignGuid == null)
        {
            Debug.Log("Recall Called before Choice");
            return false;
        }

        RecallSendJson json;
        json.num = m_recallsShown.Length;
        json.r0 = m_recallsShown[0].campaignGuid;
        json.r1 = m_recallsShown[1].campaignGuid;
        json.r2 = m_recallsShown[2].campaignGuid;
        json.r3 = m_recallsShown[3].campaignGuid;
        json.picked = index;
        json.choiceHistory = m_choiceHistory;
        json.early = Renterix.RenterixSender.s_sender.GetNumEarlyDialogs();
        // The correct slot is found from the images actually shown, and -1 is sent when none of
        // them belongs to the campaign.
        if (json.r0 == campaignGuid)
        {
            json.correct = 0;
        } else if (json.r1 == campaignGuid)
        {
            json.correct = 1;
        } else if (json.r2 == campaignGuid)
        {
            json.correct = 2;
        } else if (json.r3 == campaignGuid)
        {
            json.correct = 3;
        } else
        {
            json.correct = -1;
        }

        string jsonStr = JsonUtility.ToJson(json);

        Renterix.RenterixSender.s_sender.SubmitBrandRecall(jsonStr);

        if (m_recallsShown[index].campaignGuid == campaignGuid)
        {
            return true;
        }

        //Picked image is not of the correct campaign
        return false;
    }

    public void SetPickedChoice(int index)
    {
        if (m_choicesShown == null)
        {
            Debug.Log("No choices shown yet");
            return;
        }
        if (index < 0 || index >= m_choicesShown.Length)
        {
            Debug.Log("Invalid choice index");
            return;
        }

        // This checks the recall array, which Validate creates with length 4, not the choice
        // array.
        if (m_recallsShown.Length != 4)
        {
            Debug.Log("Non 4 length not supported");
            return;
        }

        // The history is updated before sending so a later recall report includes this pick.
        UpdateChoiceHistory(m_choicesShown[index].campaignGuid);

        ChoiceSendJson json;
        json.num = m_choicesShown.Length;
        json.early = Renterix.RenterixSender.s_sender.GetNumEarlyDialogs();
        json.c0 = m_choicesShown[0].campaignGuid;
        json.c1 = m_choicesShown[1].campaignGuid;
        json.picked = index;

        string jsonStr = JsonUtility.ToJson(json);

        Renterix.RenterixSender.s_sender.SubmitBrandChoice(jsonStr);

    }

    //The structure that is submitted to the Renterix Server
    struct ChoiceSendJson
    {
        public int num;             //Number of images in the dialog
        public string c0;           //Campaign guid for choice 0
        public string c1;           //Campaign guid for choice 1
        public int picked;          //Index of the picked image
        public int early;           //The number of dialogs shown before this one
    }

    struct RecallSendJson
    {
        public int num;             //Number of images in the dialog
        public string r0;           //Campaign guid for recall 0
        public string r1;           //Campaign guid for recall 1
        public string r2;           //Campaign guid for recall 2
        public string r3;           //Campaign guid for recall 3
        public int picked;          //Index of the picked image
        public int correct;         //The correct campaign picked or -1
        public int early;           //The number of dialogs shown before this one
        public string choiceHistory;    //The choices picked for a choice recall pair
    }
}
