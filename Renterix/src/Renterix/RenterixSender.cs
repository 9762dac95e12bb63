using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Renterix
{
    //Class that acts as MonoBehavior to talk to the Renterix server
    //Loads the config and the placements once, then sends the coverage samples, brand choices and brand recalls
    public class RenterixSender : MonoBehaviour
    {
        //Settings the server sends with the placements
        public class ServerConfig
        {
            public string editorMsg;            //Message for the developer
            public int isFilled;                //Not 0 when the server has ads for this game
            public float cycleFrequency;        //Seconds between texture cycles
            public float recallProbability;     //Chance of a brand recall after a brand choice
            public string choiceText;           //Question of the brand choice dialog
            public string recallText;           //Question of the brand recall dialog
            public float sizeThreshold;         //Share of the screen a placement must pass (debug overlay)
            public float sampleRate;            //Seconds between coverage samples
            public float sendFrequency;         //Seconds between sample uploads
            public int minVersion;              //Lowest client version the server still serves
        }

        //Version of this client, sent to the server and compared with minVersion
        public const int c_clientVersion = 1;

        //A singleton to grab from anywhere
        public static RenterixSender s_sender = null;

        ServerConfig m_config = null;
        RenterixSaver m_saver = new RenterixSaver();
        bool m_bConnecting = false;
        bool m_bOnline = false;
        float m_sendDelay = 0.0f;
        int m_numDialogs = 0;

        // Use this for initialization
        void Start()
        {
            //A duplicate manager's sender leaves a live one in place
            if (s_sender == null)
            {
                s_sender = this;
            }
        }

        public ServerConfig GetConfig()
        {
            return m_config;
        }

        public bool IsOnline()
        {
            return m_bOnline;
        }

        public bool IsClientOutOfDate()
        {
            return m_config != null && c_clientVersion < m_config.minVersion;
        }

        public float GetSampleRate()
        {
            return m_config.sampleRate;
        }

        public RenterixSaver GetSaver()
        {
            return m_saver;
        }

        //The number of brand dialogs submitted before the current one
        public int GetNumEarlyDialogs()
        {
            return m_numDialogs;
        }

        //UnityWebRequest's send method: SendWebRequest, or Send in older Unity versions
        public MethodInfo GetSendMethod()
        {
            MethodInfo pfn = typeof(UnityWebRequest).GetMethod("SendWebRequest");
            if (pfn == null)
            {
                pfn = typeof(UnityWebRequest).GetMethod("Send");
            }
            return pfn;
        }

        public void SubmitBrandChoice(string json)
        {
            m_numDialogs++;
            StartCoroutine(Send("choice", json));
        }

        public void SubmitBrandRecall(string json)
        {
            m_numDialogs++;
            StartCoroutine(Send("recall", json));
        }

        void Update()
        {
            //The manager sets s_manager in its own Start, so wait for it before connecting
            if (RenterixManager.s_manager == null)
            {
                return;
            }

            if (!m_bConnecting)
            {
                m_bConnecting = true;
                StartCoroutine(Connect());
            }

            if (m_config == null || RenterixManager.IsPaused())
            {
                return;
            }

            //Send the samples every sendFrequency seconds
            m_sendDelay -= Time.deltaTime;
            if (m_sendDelay <= 0.0f)
            {
                m_sendDelay = m_config.sendFrequency;
                string samples = RenterixSampler.s_sampler.GetSendJson();
                if (samples != "")
                {
                    StartCoroutine(Send("samples", samples));
                    RenterixSampler.s_sampler.ResetSamples();
                }
            }
        }

        //Posts the user info and the given field to <server>/<path>
        UnityWebRequest CreatePost(string path, string field)
        {
            string json = "{" + RenterixManager.GetJsonField("user", RenterixManager.s_manager.GetUserInfoJson()) + field + "}";
            string url = RenterixManager.s_manager.m_serverUrl + "/" + path;
            return UnityWebRequest.Post(url, json, "application/json");
        }

        IEnumerator Connect()
        {
            UnityWebRequest www = CreatePost("config", RenterixManager.GetJsonField("version", c_clientVersion.ToString(), true));
            yield return GetSendMethod().Invoke(www, null);

            string json = www.downloadHandler.text;
            string configText = www.error == null ? RenterixManager.JsonFindJson("config", json) : null;
            if (configText == null)
            {
                RenterixManager.Warn("Can't connect to " + www.url + " " + www.error);
                www.Dispose();
                RenterixManager.OnFail();
                yield break;
            }
            www.Dispose();

            m_config = new ServerConfig();
            m_config.editorMsg = RenterixManager.JsonFindString("editor_msg", configText);
            m_config.isFilled = RenterixManager.JsonFindInt("is_filled", configText);
            m_config.cycleFrequency = RenterixManager.JsonFindFloat("cycle_frequency", configText);
            m_config.recallProbability = RenterixManager.JsonFindFloat("recall_probability", configText);
            m_config.choiceText = RenterixManager.JsonFindString("choice_text", configText);
            m_config.recallText = RenterixManager.JsonFindString("recall_text", configText);
            m_config.sizeThreshold = RenterixManager.JsonFindFloat("size_threshold", configText);
            m_config.sampleRate = RenterixManager.JsonFindFloat("sample_rate", configText);
            m_config.sendFrequency = RenterixManager.JsonFindFloat("send_frequency", configText);
            m_config.minVersion = RenterixManager.JsonFindInt("min_version", configText);

            m_sendDelay = m_config.sendFrequency;
            m_bOnline = true;
            RenterixManager.OnConfigLoaded(m_config);

            //The same response holds the placements, choices and recalls
            RenterixDownloader.s_downloader.ParseJson(json);
        }

        IEnumerator Send(string path, string json)
        {
            UnityWebRequest www = CreatePost(path, RenterixManager.GetJsonField(path, json, true));
            yield return GetSendMethod().Invoke(www, null);
            if (www.error != null)
            {
                RenterixManager.Warn("Can't send to " + www.url + " " + www.error);
            }
            www.Dispose();
        }
    }
}
