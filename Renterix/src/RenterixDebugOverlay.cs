using UnityEngine;
using System.Collections.Generic;

//Used when the RenterixManager's m_debugSizeThreshold is true
public class RenterixDebugOverlay : MonoBehaviour
{
    //Counters used in DidPassSizeThreshold()
    static Dictionary<string, float> m_newCoverages = new Dictionary<string, float>();
    /// <summary>
    /// Holds the summed coverage of the previous frame, keyed by placement key, so every placement
    /// reads a complete total no matter which component updates first.
    /// </summary>
    static Dictionary<string, float> m_lastCoverages = new Dictionary<string, float>();
    /// <summary>
    /// Starts at -1 so the first UpdateCoverage call of any frame, including frame 0, performs the
    /// swap.
    /// </summary>
    static int m_curFrame = -1;

    //Refers to the parent RenterixReplace component
    Renterix.RenterixReplace m_replace;
    LineRenderer m_lineRenderer;

    //Tells the RenterixReplace component that debugging has started
    void Start()
    {
        // Without a RenterixReplace the later methods dereference m_replace, so this component
        // depends on being added beside one.
        m_replace = gameObject.GetComponent<Renterix.RenterixReplace>();
        if (m_replace == null)
        {
            return;
        }

        m_replace.StartDebugging();
    }

    //Creates a rectangle around the edge of the placement (green if placement passes size threshold, red otherwise)
    //Only called when we are NOT in Image Mode
    private void CreateLine()
    {
        //Create a LineRenderer and set it up
        m_lineRenderer = gameObject.AddComponent<LineRenderer>();
        // The material is created at runtime, so Cleanup destroys it with the LineRenderer.
        m_lineRenderer.material = new Material(Shader.Find("Sprites/Default"));
        m_lineRenderer.widthMultiplier = 0.1f;

        m_lineRenderer.positionCount = 4;
        m_lineRenderer.loop = true;
        m_lineRenderer.startColor = Color.green;
        m_lineRenderer.endColor = Color.green;
    }

    //Sets coordinates and updates color of the debug rectangle
    //This is needed if the placement has moved, scaled, rotated, or the size has changed
    private void UpdateLine()
    {
        //Green for full coverage
        Color col = (DidPassSizeThreshold() ? Color.green : Color.red);

        //Pass color to the RenterixReplace component
        m_replace.UpdateDebugging(col);

        //Update the LineRenderer with the new coordinates from the RenterixReplace component
        if (m_lineRenderer != null)
        {
            Vector3[] worldVerts = m_replace.GetWorldVerts();
            m_lineRenderer.SetPosition(0, worldVerts[0]);
            // The vertices are taken in the order 0, 3, 1, 2, so the loop traces the outline
            // rather than crossing diagonally.
            m_lineRenderer.SetPosition(1, worldVerts[3]);
            m_lineRenderer.SetPosition(2, worldVerts[1]);
            m_lineRenderer.SetPosition(3, worldVerts[2]);

            m_lineRenderer.startColor = col;
            m_lineRenderer.endColor = col;
        }
    }

    private void Cleanup()
    {
        //Tell RenterixReplace component we're done with the debug overlay
        m_replace.StopDebugging();

        //Destroy the LineRenderer and its material if it exists
        if (m_lineRenderer)
        {
            Destroy(m_lineRenderer.material);
            Destroy(m_lineRenderer);
            m_lineRenderer = null;
        }

        //Destroy this component
        Destroy(this);
    }

    void Update()
    {
        //If m_debugSizeThreshold has been set to false, cleanup
        if (Renterix.RenterixManager.s_manager.m_debugSizeThreshold == false)
        {
            // Cleanup destroys this component, so the return keeps the rest of this frame's update
            // from running on a dead overlay.
            Cleanup();
            return;
        }

        //Create the debug line renderer if it doesn't exist
        if (m_lineRenderer == null && !m_replace.IsImageMode())
        {
            // Image Mode gets no outline; UpdateLine still runs there and only passes the color to
            // RenterixReplace.
            CreateLine();
        }

        //Update the debug line renderer color and coordinates
        UpdateLine();

        //Update the coverage this frame
        UpdateCoverage();
    }

    //Checks if placement was visible for enough of the screen space to pass sizeThreshold
    private bool DidPassSizeThreshold()
    {
        //Get the coverage from the last full frame
        float lastCoverage = 0;
        // Reads last frame's total, not the one being accumulated now, so the colour lags one
        // frame behind the coverage.
        if (m_lastCoverages.TryGetValue(m_replace.m_placementKey, out lastCoverage))
        {
            // The comparison is strict, so a coverage exactly equal to sizeThreshold stays red.
            if (lastCoverage > Renterix.RenterixSender.s_sender.GetConfig().sizeThreshold)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            // A placement with no entry last frame, such as on its first frame, reports failure.
            return false;
        }
    }

    private void UpdateCoverage()
    {
        //Swap the last coverage dictionary with the new coverage dictionary,
        //  and clear the former last coverage dictionary
        //This only occurs the first time this is called each frame
        if (Time.frameCount > m_curFrame)
        {
            m_curFrame = Time.frameCount;

            // Swapping the two dictionaries reuses both instead of allocating a new one each
            // frame; the old totals are cleared to start the new frame's sums.
            Dictionary<string, float> temp = m_lastCoverages;
            m_lastCoverages = m_newCoverages;
            m_newCoverages = temp;

            temp.Clear();
        }

        //Compute the current frame's pixel coverage for the current component
        float frameCoverage = m_replace.ComputeSample();

        //Add the frame's coverage to the new coverage dictionary for the current placement
        float prevCoverage;
        if (m_newCoverages.TryGetValue(m_replace.m_placementKey, out prevCoverage))
        {
            // Several components sharing one placement key add their samples into one total.
            m_newCoverages[m_replace.m_placementKey] = prevCoverage + frameCoverage;
        }
        else
        {
            m_newCoverages.Add(m_replace.m_placementKey, frameCoverage);
        }
    }
}
