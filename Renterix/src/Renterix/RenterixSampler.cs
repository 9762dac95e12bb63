using System.Collections.Generic;
using UnityEngine;

namespace Renterix {
	/// <summary>
	/// Gathers coverage samples for each placement, image and campaign, and turns them into the
	/// JSON report.
	/// </summary>
	public class RenterixSampler : MonoBehaviour {

		public class PlacementSamples {
			public int curSampleIndex;
			public int numInstances;

			public struct ViewInfo
			{
				public string 	coverages;
				public string 	ticks;
				public string 	image_guid;
				public string 	campaign_guid;
				public string 	placement_key;
			};

			public struct SingleSample {
				public float   coverage;
				public float   duration;
				public int		tick;
			};

			public ViewInfo viewInfo;
			public string	jsonSend;
			public float	startTime;
			public SingleSample[] samples;

			public PlacementSamples()
			{
				viewInfo.placement_key = "";
				viewInfo.image_guid = "";
				viewInfo.campaign_guid = "";
				curSampleIndex = 0;
				numInstances = 0;
				jsonSend = "";
				// A fixed ring of 256 samples. Once it fills, the oldest are overwritten, so only
				// the newest up-to-256 are sent.
				samples = new SingleSample[256];
				ResetSamples();
			}

			public void ResetSamples() {
				viewInfo.coverages = "";
				viewInfo.ticks = "";	
				curSampleIndex = 0;
				startTime = Time.time;
			}

			public string EncodeCoverage(float coverage) {
				// Coverage in [0, 1] becomes four hex digits: 0.25 gives 16383, which is "3FFF".
				int i = (int)(65535.0f * coverage);
				return string.Format ("{0:X4}", i);
			}

			public string EncodeTick(int tick) {
				// X2 gives two digits only up to 255 seconds; larger ticks take more digits.
				return string.Format ("{0:X2}", tick);
			}

			public bool ComputeViewInfo() {
				// False means there is nothing to report, so GetSendJson skips this placement.
				if (curSampleIndex == 0) {
					return false;
				}

				viewInfo.coverages = "";
				viewInfo.ticks = "";

				// curSampleIndex counts every sample since the reset; past 256 the oldest kept one
				// sits at curSampleIndex % 256.
				int numSamples = Mathf.Min(curSampleIndex, samples.Length);
				for (int i = 0; i < numSamples; ++i) {
					SingleSample sample = samples [(curSampleIndex - numSamples + i) % samples.Length];
					viewInfo.coverages += EncodeCoverage (sample.coverage) + ",";
					viewInfo.ticks += EncodeTick (sample.tick) + ",";
				}
				return true;
			}

			public int GetCurrentTick() {
				// Whole seconds since the last reset.
				return (int)(Time.time - startTime);
			}
		};

		protected List<PlacementSamples> m_placements;

		public static RenterixSampler s_sampler;

		void Start() {
			// A duplicate manager's sampler leaves a live one in place.
			if (s_sampler == null) {
				s_sampler = this;
			}
			m_placements = new List<PlacementSamples> ();
		}

		public PlacementSamples GetOrCreatePlacement(string placementKey, string imageGuid, string campaignGuid) {
			// get the matching-id sample
			foreach (PlacementSamples placement in m_placements) {
				if (placement.viewInfo.placement_key == placementKey && placement.viewInfo.image_guid == imageGuid && placement.viewInfo.campaign_guid == campaignGuid) {
					return placement;
				}
			}

			// no match, create a new one
			PlacementSamples newPlacement = new PlacementSamples();
			newPlacement.viewInfo.image_guid = imageGuid;
			newPlacement.viewInfo.campaign_guid = campaignGuid;
			newPlacement.viewInfo.placement_key = placementKey;

			m_placements.Add (newPlacement);
			return newPlacement;
		}

		public void RecordSample(string placementKey, string imageGuid, string campaignGuid, float coverage, float duration) {
			PlacementSamples placement = GetOrCreatePlacement(placementKey, imageGuid, campaignGuid);
			// The ring index wraps while curSampleIndex keeps counting, so ComputeViewInfo sends
			// the newest 256 samples.
			int index = placement.curSampleIndex % placement.samples.Length;			
			placement.samples [index].coverage = coverage;
			placement.samples [index].duration = duration;
			placement.samples [index].tick = placement.GetCurrentTick ();
			placement.curSampleIndex++;
		}

		public void ResetSamples() {
			for (int i = 0; i < m_placements.Count; ++i) {
				m_placements[i].ResetSamples ();
			}
		}

		// builds json for the placements that have samples, empty if there are none
		public string GetSendJson() 
		{
			string json = "";
			int validPlacements = 0;
	
			foreach (PlacementSamples placement in m_placements) {
				// compute stuff to send
				if (placement.ComputeViewInfo()) {
					if (validPlacements == 0) {
						json = "{ ";
					}

					string n = "p_" + validPlacements.ToString ();
					// Keys are p_0, p_1 and so on, and num_p closes the object, so the trailing
					// comma stays valid.
					json += "\"" + n + "\": " + JsonUtility.ToJson(placement.viewInfo) + ",";
					validPlacements++;
				} 
            }

			if (validPlacements > 0) {
				json += "\"num_p\": " + validPlacements.ToString () + "}";
			}
            return json;
        }

	}

}
