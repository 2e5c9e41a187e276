/*
 * Holds one remembered event: who acted on what, where, when it started and ended, how long to
 * keep it, and an optional id and extra payload. The constructor records the start. End stamps the
 * finish time and fires OnEnded, and IsEnded reads that stamp.
 */
using System;
using UnityEngine;

namespace CylaLor.WiseFeline.Remembrance {
    [Serializable]
    public class MemoryData {
        public Action OnStarted {
            get;
            set;
        }

        public Action OnEnded {
            get;
            set;
        }
        public int MemoryType {
            get;
            set;
        }
        public float StartTime {
            get;
            set;
        }
        public float EndTime {
            get;
            set;
        }
        public float ForgetAfterSeconds {
            get;
            set;
        }
        public Vector3 Position {
            get;
            set;
        }
        public Type ActionType {
            get;
            set;
        }
        public UnityEngine.Object Initiator
        {
            get;
            set;
        }
        public UnityEngine.Object Target
        {
            get;
            set;
        }
        public string ActionId {
            get;
            set;
        }
        public object AdditionalData {
            get;
            set;
        }

        public MemoryData(int memoryType, float startTime, float forgetAfterSeconds, Vector3 position,  Type actionType, UnityEngine.Object initiator, UnityEngine.Object target, string actionId = null,  object additionalData = null, float endTime = 0f) {
            MemoryType = memoryType;
            StartTime = startTime;
            EndTime = endTime;
            ForgetAfterSeconds = forgetAfterSeconds;
            Position = position;
            ActionType = actionType;
            Initiator = initiator;
            Target = target;
            AdditionalData = additionalData;
            ActionId = actionId;

            OnStarted?.Invoke();
        }

        /// <summary>
        /// Overwrites any earlier end time. OnEnded fires on every call, after EndTime is set, so
        /// handlers can read the new value.
        /// </summary>
        public void End(float time) {
            EndTime = time;
            OnEnded?.Invoke();
        }

        /// <summary>
        /// Defaults to the end time, which stays 0 for a memory built without an endTime and not
        /// yet ended.
        /// </summary>
        public float GetTime(bool useEndTime = true) {
            return useEndTime ? EndTime : StartTime;
        }

        /// <summary>
        /// An end time of 0 or below counts as not ended, so End(0) leaves IsEnded false.
        /// </summary>
        public bool IsEnded => EndTime > 0;
    }
}
