using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Extension helpers that tween a transform or canvas group toward a target over a duration,
/// returning a task that completes after the final value is applied.
/// </summary>
public static class AnimationExtensions
{
    #region UI
    public static Task AnimateAlphaAsync(this CanvasGroup renderer, float targetValue, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        // The start value is captured now, so changes made to alpha during the tween are
        // overwritten each frame.
        float baseValue = renderer.alpha;
        return Interpolate(i => renderer.alpha = Mathf.Lerp(baseValue, targetValue, i), duration, curve, cancellation);
    }
    #endregion

    #region Rotation
    public static Task RotateTo(this MonoBehaviour behaviour, Quaternion rotation, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        Quaternion baseValue = behaviour.transform.rotation;
        return Interpolate(behaviour, i => behaviour.transform.rotation = Quaternion.Lerp(baseValue, rotation, i), duration, curve, cancellation);
    }
    #endregion

    #region Movement
    public static Task MoveTo(this MonoBehaviour behaviour, Vector3 position, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        Vector3 baseValue = behaviour.transform.position;
        return Interpolate(behaviour, i => behaviour.transform.position = Vector3.Lerp(baseValue, position, i), duration, curve, cancellation);
    }

    public static Task LocalMoveTo(this MonoBehaviour behaviour, Vector3 position, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        Vector3 baseValue = behaviour.transform.localPosition;
        return Interpolate(behaviour, i => behaviour.transform.localPosition = Vector3.Lerp(baseValue, position, i), duration, curve, cancellation);
    }

    public static Task LocalScaleTo(this MonoBehaviour behaviour, Vector3 scale, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        Vector3 baseValue = behaviour.transform.localScale;
        return Interpolate(behaviour, i => behaviour.transform.localScale = Vector3.Lerp(baseValue, scale, i), duration, curve, cancellation);
    }
    #endregion
    
    #region Custom
    /// <summary>
    /// Interpolates the given action from 0 to 1 using the given duration and curve,
    /// the action can be cancelled using the given cancellation token.
    /// </summary>
    /// <param name="duration">The duration in seconds. Anything below 0 will instantly complete the action.</param>
    /// <param name="curve">Allows optional editing of the interpolation values</param>
    /// <param name="cancellation">An optional CancellationToken used for cancellation</param>
    /// <returns>A task that will complete when the animation is finished</returns>
    public static Task Interpolate(Action<float> onValue, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        // Runs on the shared main thread helper, which is created on first use.
        return Interpolate(MainThreadHelper.GetOrCreateInstance(), onValue, duration, curve, cancellation);
    }

    /// <inheritdoc cref="Interpolate(Action{float}, float, AnimationCurve, CancellationToken)"/>
    public static Task Interpolate(this MonoBehaviour behaviour, Action<float> onValue, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        return behaviour.RunTask(Interpolate_Internal(onValue, duration, curve, cancellation));
    }

    private static IEnumerator Interpolate_Internal(Action<float> onValue, float duration, AnimationCurve curve = null, CancellationToken cancellation = default)
    {
        // Interpolate
        if (duration > 0)
        {
            // The first step already uses one frame's share of the duration, and the loop stops
            // before 1 so the final value is set once after it. Example: with duration 2 and a 0.02
            // delta, i moves 0.01 per frame and takes about 100 frames.
            for (float i = Time.deltaTime / duration; i < 1; i += Time.deltaTime / duration)
            {
                // A curve with no keys is treated as linear rather than evaluated.
                float delta = curve == null || curve.length == 0 ? i : curve.Evaluate(i);
                // Cancellation is checked before each value is applied, so a cancelled tween never
                // writes the value of that frame.
                cancellation.ThrowIfCancellationRequested();
                onValue(delta);
                yield return null;
            }
        }

        // Complete and clean up
        cancellation.ThrowIfCancellationRequested();
        // Always ends on exactly 1, even when the duration is zero or negative, so the target is
        // reached whatever the frame timing.
        onValue(1);
    }
    #endregion
}
