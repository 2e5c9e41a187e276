/*
 * Plays sound effects through a singleton component. SoundPlay looks up the clip mapped to a
 * SoundName in a serialized dictionary and plays it as a one-shot on one shared AudioSource, so
 * overlapping sounds do not cut each other off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelreNix.Platform
{
    /// <summary>
    /// 効果音の再生窓口。Share シーンに 1 つ置き、SoundName ごとのクリップを AudioSource で鳴らす。
    /// </summary>
    public class Co_Sound : OdinSingletonMonoBehaviour<Co_Sound>
    {
        public enum SoundName
        {
            SE_cursor,
            SE_OK_Big,
            SE_notouch,
        }

        [SerializeField] private AudioSource seSource;
        [SerializeField] private Dictionary<SoundName, AudioClip> seClips = new Dictionary<SoundName, AudioClip>();

        public void SoundPlay(SoundName soundName)
        {
            // With no AudioSource the call returns silently, while a missing dictionary, key or
            // clip logs a warning and plays nothing.
            if (seSource == null)
            {
                return;
            }

            if (seClips == null || !seClips.TryGetValue(soundName, out AudioClip clip) || clip == null)
            {
                Debug.LogWarning("[Co_Sound] " + soundName + " のクリップが未設定です。");
                return;
            }

            seSource.PlayOneShot(clip);
        }
    }
}
