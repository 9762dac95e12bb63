/*
 * Runs the ad-placement system through one manager that persists across scenes. Awake strips
 * spaces from the game key, creates the helper object with image-data, downloader, sender and
 * sampler components when no downloader is found among the children, and serializes the user info
 * to JSON. Start then claims the static s_manager slot or destroys a duplicate. OnReady or OnFail
 * record how the server connection settled and report it through the callback given to
 * SetOnReadyCallback. Brand choices from the dialog, and a countdown run in Update, both reapply
 * textures through RenterixReplace.ApplyAllTextures. Small string scanners read flat JSON fields.
 */
using System;
using UnityEngine;

namespace  Renterix
{
	//Called with the dialog's result when a brand dialog is hidden
	public delegate void DialogDoneCallback(string result);

	//Called with "Success" or "Connection Failed" once the server connection has settled
	public delegate void StatusCallback(string status);

	public class RenterixManager : MonoBehaviour
	{
		/// <summary>
		/// When true, each RenterixReplace adds a RenterixDebugOverlay component to itself during
		/// its Update.
		/// </summary>
		public bool m_debugSizeThreshold = false;

		/// <summary>
		/// When false, ApplyDownloadedTexture and ApplyAllTextures return at once, and
		/// ComputeNextSampleTime pushes the next sample to DateTime.MaxValue.
		/// </summary>
		public bool m_applyAds = true;

		public bool m_developmentBuild = false;

		/// <summary>
		/// Read every frame by Update and toggled through SetAutoCycleTextures.
		/// </summary>
		[HideInInspector]
		public bool m_autoCycleTextures = true;

		public string GetUserInfoJson()
		{
			return m_userInfoJson;
		}

        /// <summary>
        /// Needs s_manager, which is only set in Start, so calling this earlier throws.
        /// </summary>
        public static void SetAutoCycleTextures(bool bEnabled)
        {
            s_manager.m_autoCycleTextures = bEnabled;
        }

		public static RenterixManager s_manager = null;

		/// <summary>
		/// OnReady and OnFail set both flags together: m_bReady only says the connection has
		/// settled, and m_bSuccess says how it settled.
		/// </summary>
		private static bool m_bSuccess = false;
		private static bool m_bReady = false;
		/// <summary>
		/// CycleTextures and every SetBrandChoice clear this, while m_lastChoiceCampaignGuid keeps
		/// what the latest non-negative SetBrandChoice stored.
		/// </summary>
		private static string m_choiceCampaignGuid = null;
		private static string m_lastChoiceCampaignGuid = null;
        /// <summary>
        /// Cache for the persisted user id, where empty means it has not been loaded yet.
        /// </summary>
        private static string m_appUniqueUserId = "";

        protected static int s_cycleIndex = 0;
		/// <summary>
		/// Seconds left until the next automatic cycle. The start value of about ten million
		/// seconds holds cycling back until OnConfigLoaded supplies a nonzero cycleFrequency.
		/// </summary>
		protected static float s_autoCycleDelay = 10000000.0f;

		/// <summary>
		/// One dialog instance is shared by all calls; ShowDialog creates it lazily from
		/// m_dialogPrefab.
		/// </summary>
		public static RenterixDialogBase s_popUp = null;
		/// <summary>
		/// Checked by Update here and in every RenterixReplace, so pausing stops both the cycle
		/// countdown and visibility sampling.
		/// </summary>
		public static bool m_bPaused = false;

		/// <summary>
		/// Fallback camera for placements that have no camera of their own.
		/// </summary>
		public Camera m_camera;

		public string m_gameKey;

		//Address of the ad server, such as http://host:port (an empty or unreachable one makes the connection fail)
		public string m_serverUrl;

        public RenterixDialogBase m_dialogPrefab;

		/// <summary>
		/// A callback registered after the connection has settled is not called for that outcome.
		/// </summary>
		private static StatusCallback s_onReadyCallback = null;

		public struct UserInfo
		{
			public string uuid;		// unique app user identifier
			public string os;       // operating system
			public string name;     // device name
			public string model;    // device model
			public string type;     // device type
			public string game;     // string game id
			public string appid;    // string app id
		};
		private UserInfo m_userInfo;
        private string m_userInfoJson = "";

        /// <summary>
        /// SetPickedRecall judges the index, and the dialog is hidden with the verdict string as
        /// its result.
        /// </summary>
        public static void SetBrandRecall(int index)
        {
            if (s_popUp == null)
            {
                Debug.Log("SetBrandRecall requires an RenterixDialog in the scene");
                return;
            }
            bool bCorrect = s_popUp.SetPickedRecall(index);
            string result = bCorrect ? "Correct Choice" : "Incorrect Chocie";
            s_popUp.Hide(result);
        }


		public static void Resume()
		{
			m_bPaused = false;
		}

		public static bool IsPaused()
		{
			return m_bPaused;
		}
        
        public static void Pause()
		{
			m_bPaused = true;
		}

		/// <summary>
		/// Returns null while the sender or its config is absent.
		/// </summary>
		public static string GetMessageFromServer()
		{
			if (RenterixSender.s_sender == null) {
				return null;
			}

			RenterixSender.ServerConfig config = RenterixSender.s_sender.GetConfig ();
			if (config == null) {
				return null;
			}

			return config.editorMsg;
		}

		/// <summary>
		/// Needs at least two downloaded brand choices and an online sender. Both helpers must
		/// already exist, because they are used without checks.
		/// </summary>
		public static bool CanShowDialog()
		{
			if (RenterixDownloader.s_downloader.GetNumChoices() < 2) {
				return false;
			}

			if (!RenterixSender.s_sender.IsOnline ()) {
				return false;
			}
			return true;
		}

        /// <summary>
        /// A negative index clears the current choice and leaves the dialog open. Otherwise the
        /// chosen image's campaign is stored before the dialog closes with Ok and all placements
        /// are retextured.
        /// </summary>
        public static void SetBrandChoice(int index)
        {
            if (s_popUp == null)
            {
                Debug.Log("SetBrandChoice requires an RenterixDialog in the scene");
                return;
            }

			m_choiceCampaignGuid = null;
			if (index < 0) {
				return;
			}

			RenterixImageData.ImageData id = s_popUp.GetRandomChoiceImageData (index);
			if (id != null) {
				m_choiceCampaignGuid = id.campaignGuid;
			}
			m_lastChoiceCampaignGuid = m_choiceCampaignGuid;

            s_popUp.SetPickedChoice(index);
            s_popUp.Hide("Ok");
            RenterixReplace.ApplyAllTextures();
        }
    
		/// <summary>
		/// Before the connection settles, the callback receives Too Early and nothing is shown.
		/// </summary>
		public static void ShowDialog(DialogDoneCallback pfn)
		{
			if (!IsReady()) {
				Debug.Log("ShowDialog called before images are loaded.  Check RenterixManager.IsReady() first");
				if (pfn != null) {
					pfn("Too Early");
				}
				return;
			}

            if (s_popUp == null)
            {
                if (s_manager.m_dialogPrefab == null)
                {
                    Debug.Log("RenterixManager needs a Dialog Prefab");
                    return;
                }
                s_popUp = Instantiate(s_manager.m_dialogPrefab);
                if (s_popUp == null)
                {
                    Debug.Log("Could not create RenterixDialogBase");
                    return;
                }
            }
            s_popUp.Show (pfn);
		}

		public static string GetBrandChoiceCampaignGuid()
		{
			return m_choiceCampaignGuid;
		}

		public static string GetBrandChoiceLastCampaignGuid()
		{
			return m_lastChoiceCampaignGuid;
		}

        /// <summary>
        /// Runs before Start, so s_manager may still be null here. Helpers are added only when no
        /// RenterixDownloader is among the children, so a manager that already carries its helpers
        /// keeps them.
        /// </summary>
        private void Awake () {
            if (m_gameKey.Contains(" ")) {
                Warn("Removing extra spaces from Game Key " + m_gameKey);
                m_gameKey = m_gameKey.Replace(" ", "");
            } 

			if (GetComponentInChildren<RenterixDownloader>() == null) {
				GameObject go = new GameObject ("RenterixHelpers");
				go.transform.SetParent (transform);

				go.AddComponent<RenterixImageData> ();
				go.AddComponent<RenterixDownloader> ();
				go.AddComponent<RenterixSender> ();
				go.AddComponent<RenterixSampler> ();
			}

			DontDestroyOnLoad(gameObject);

			// Find/Create a unique identifier for this device
			GetOrCreateAppUserId();
			
			// Serialized once here, so later changes to these values are not reflected in
			// GetUserInfoJson.
			m_userInfo.model = SystemInfo.deviceModel;
			m_userInfo.type = SystemInfo.deviceType.ToString();
			m_userInfo.os = SystemInfo.operatingSystem;
			m_userInfo.uuid = GetAppUserId();
			m_userInfo.name = SystemInfo.deviceName;
			m_userInfo.game = m_gameKey;
			m_userInfo.appid = Application.identifier;
			m_userInfoJson = JsonUtility.ToJson(m_userInfo);
		}

		public static string GetAppUserId()
		{
			return GetOrCreateAppUserId();
		}

        /// <summary>
        /// Looks in the static cache first, then in PlayerPrefs. Only on a first run does it create
        /// a GUID and save it, so the id stays the same across launches while the prefs last.
        /// </summary>
        private static string GetOrCreateAppUserId()
        {
			if (m_appUniqueUserId != "") {
				return m_appUniqueUserId;
			}

            string key = "renterix_db.v1.app_user_id";
			m_appUniqueUserId = PlayerPrefs.GetString (key, "");
			if (m_appUniqueUserId == "") {
				m_appUniqueUserId = System.Guid.NewGuid ().ToString ();
				PlayerPrefs.SetString (key, m_appUniqueUserId);
				PlayerPrefs.Save ();
			}

			return m_appUniqueUserId;
        }

		public static bool IsReady()
		{
			return m_bReady;
		}

		public static bool IsSuccess()
		{
			return m_bSuccess;
		}

		/// <summary>
		/// The first manager to start becomes s_manager; any later one destroys its whole
		/// GameObject, including its helpers.
		/// </summary>
		void Start() {
			if (s_manager == null) {
				s_manager = this;
			} else {
				Destroy (gameObject);
			}
		}

		/// <summary>
		/// Marks the connection as settled but failed, so IsReady turns true and ShowDialog can
		/// proceed.
		/// </summary>
		public static void OnFail()
		{
			m_bSuccess = false;
			m_bReady = true;
			if (s_onReadyCallback != null) {
				s_onReadyCallback ("Connection Failed");
			}
		}

		public static void OnReady()
		{
			m_bSuccess = true;
			m_bReady = true;
			if (s_onReadyCallback != null) {
				s_onReadyCallback ("Success");
			}
        }

		/// <summary>
		/// Logs a warning before the connection settles, but still answers from whatever config
		/// exists, and returns false when there is none.
		/// </summary>
		public static bool IsFilled()
		{
			// wait for response from server
			if (!m_bReady) {
				Debug.Log("IsFilled() needs to be called after server connection is established or failed, please wait a few seconds");
			}
            if (RenterixSender.s_sender == null || RenterixSender.s_sender.GetConfig() == null)
            {
				return false;
            }
            return RenterixSender.s_sender.GetConfig().isFilled != 0;
		}

		public static void SetOnReadyCallback(StatusCallback pfn) {
			s_onReadyCallback = pfn;
		}

		// quick and dirty json parsing

		// Finds first occurance of "key":{ .... }
		static public string JsonFindJson(string key, string json)
		{
			// The key is the first IndexOf match anywhere in the text. Example: for key a in
			// {"a":{"b":1}}, the key is at index 2 and scanning starts at 4. The brace at 5 opens
			// level 1 and the brace at 11 closes it, so {"b":1} is returned.
			int i = json.IndexOf (key);
			if (i == -1) {
				return null;
			} 

			i += key.Length + 1;
			int n = json.Length;
			int end = i + n;
			int level = 0;
			for (int j = i; j < n; j++) {
				if (json [j] == '{') {
					if (level == 0) {
						i = j;
					}
					level++;
				}
				if (json[j] == '}') {
					level--;
					if (level == 0) {
						end = j + 1;
						break;
					}
				}
			}
			return json.Substring (i, end - i);
		}

		// finds value int "key":12
		static public int JsonFindInt(string key, string json)
		{	
			// Skips the key plus its closing quote and colon, then parses up to the next comma or
			// brace. For key count in {"count":12}, parsing starts at index 9 and stops at 11,
			// giving 12. A missing key or a missing terminator gives 0.
			int i = json.IndexOf (key);
			if (i == -1) {
				return 0;
			} 

			i += key.Length + 2;
			int n = json.Length;
			for (int j = i; j < n; j++) {
				if (json [j] == ',' || json[j] == '}') {
					return int.Parse(json.Substring(i, j-i));
				}
			}
			return 0;
		}


		static public float JsonFindFloat(string key, string json)
		{
			// Same scan as JsonFindInt, but the result is parsed as a float; it returns 0 when the
			// key or a terminator is missing.
			int i = json.IndexOf (key);
			if (i == -1) {
				return 0;
			} 

			i += key.Length + 2;
			int n = json.Length;
			for (int j = i; j < n; j++) {
				if (json [j] == ',' || json[j] == '}') {
					// JSON writes a point whatever the device's locale.
					return float.Parse(json.Substring(i, j-i), System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			return 0;
		}

		static public void Warn(string message)
		{
			Debug.Log("Soltavan: Warning -- " + message);
		}


		/// <summary>
		/// Bumps the counter read by GetTextureCycleIndex and reapplies textures, and only
		/// afterwards clears the current brand choice.
		/// </summary>
		public static void CycleTextures()
		{
			s_cycleIndex++;
            RenterixReplace.ApplyAllTextures();
            m_choiceCampaignGuid = null;
		}

		public static int GetTextureCycleIndex()
		{
			return s_cycleIndex;
		}

		public static void OnConfigLoaded(RenterixSender.ServerConfig config) {


			// A zero frequency leaves the running countdown untouched.
			if (config.cycleFrequency != 0.0f) {
				s_autoCycleDelay = config.cycleFrequency;
			}
		}

        private void Update()
		{
			if (m_bPaused) {
				return;
			}

			if (m_autoCycleTextures) {
				AutoCycleTextures ();
			}
		}

		/// <summary>
		/// Counts down in seconds. Adding the frequency to the overshoot keeps a steady cadence:
		/// with a frequency of 30 and a delay of -0.02, the next delay is 29.98.
		/// </summary>
		private void AutoCycleTextures()
		{
			s_autoCycleDelay -= Time.deltaTime;
			if (s_autoCycleDelay <= 0.0f) {
				CycleTextures ();

				if (RenterixSender.s_sender != null && RenterixSender.s_sender.GetConfig() != null) {
					s_autoCycleDelay += RenterixSender.s_sender.GetConfig ().cycleFrequency;
				}
			}
		}

		/// <summary>
		/// val must not be empty, because its first character decides the form: a value starting
		/// with a brace is embedded as raw JSON and anything else is quoted. Key a with val 1 gives
		/// "a":"1", followed by a comma unless bLast is set.
		/// </summary>
		static public string GetJsonField(string key, string val, bool bLast = false) {
			string comma = bLast ? "" : ",";

			if (val [0] == '{') {
				return "\"" + key + "\":" + val + comma;
			}

			return "\"" + key + "\":\"" + val + "\"" + comma;
		}


		// finds value string without quotes
		static public string JsonFindString(string key, string json)
		{
			// Returns the text between the first two quotes after the key. For key name in
			// {"name":"abc"}, scanning starts at index 8, the quote there opens the value at 9,
			// and the quote at 12 closes it, giving abc.
			int i = json.IndexOf (key);
			if (i == -1) {
				return null;
			} 

			i += key.Length + 2;
			int n = json.Length;
			bool bOn = false;
			for (int j = i; j < n; j++) {
				if (json [j] == '\"') {
					if (bOn) {
						return json.Substring (i, j - i);
					} else {
						bOn = true;
						i = j + 1;
					}
				}
			}
			return null;
		}


	}
}
