/*
 * Pauses the enabled Animator and Animation components under this object while manual-operation
 * notices keep arriving. It restores them once no notice has come for manualOperationHoldSeconds.
 * The first notice of a burst captures and disables the motions, and every notice pushes the
 * deadline forward. Update re-enables the captured set once the deadline passes.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// キャラクターに付き、そのキャラの動き（Animator / Legacy Animation）を演じる。
/// AITuber が手動で操作されている間（Face Patch の生成待ちなど）は通知のたびに動きを止め、
/// 通知が manualOperationHoldSeconds 途絶えたら止めた動きを再開する。
/// </summary>
public sealed class RM_PlayerActionPerformer : MonoBehaviour
{
    [SerializeField] private float manualOperationHoldSeconds = 0.5f;

    private Behaviour[] _pausedMotions = Array.Empty<Behaviour>();
    /// <summary>
    /// A negative value means nothing is paused.
    /// </summary>
    private float _resumeAt = -1f;

    public void NotifyAituberManualOperation()
    {
        // Only the first notice of a burst captures; later notices just extend the deadline, so
        // components this class disabled are not recaptured as "off".
        if (_resumeAt < 0f)
        {
            // Only components that are currently enabled are kept, so a motion that was already
            // off stays off when the pause ends.
            _pausedMotions = GetComponentsInChildren<Animator>()
                .Cast<Behaviour>()
                .Concat(GetComponentsInChildren<Animation>())
                .Where(motion => motion.enabled)
                .ToArray();
            foreach (var motion in _pausedMotions)
            {
                motion.enabled = false;
            }
        }

        // Unscaled time keeps the hold working when timeScale is 0; for example, a notice at 10.0
        // s with a 0.5 s hold resumes at the first Update at or after 10.5 s.
        _resumeAt = Time.unscaledTime + manualOperationHoldSeconds;
    }

    private void Update()
    {
        if (_resumeAt < 0f || Time.unscaledTime < _resumeAt)
        {
            return;
        }

        _resumeAt = -1f;
        foreach (var motion in _pausedMotions)
        {
            // A component destroyed during the pause is skipped.
            if (motion != null)
            {
                motion.enabled = true;
            }
        }
        _pausedMotions = Array.Empty<Behaviour>();
    }
}
