/*
 * Returns 1 while the current hour is at least MinAcceptableHourRange and below
 * MaxAcceptableHourRange, and 0 otherwise. The defaults 0 and 8 accept hours 0 through 7, and a
 * minimum above the maximum matches no hour.
 */
using UnityEngine;
using CylaLor.WiseFeline;

namespace CylaLor.UtilityAI.Sample
{
    public class TimeOfDay : ConsiderationBase
    {
        [Tooltip("The minimum hour that the consideration will return 1")]
        public int MinAcceptableHourRange;
        [Tooltip("The maximum hour that the consideration will return 1")]
        public int MaxAcceptableHourRange = 8;

        protected override float GetValue(Component target)
        {
            int hour = Singleton<DayAndNightCycle>.Instance.GetHour();
            if (hour >= MinAcceptableHourRange && hour < MaxAcceptableHourRange)
                return 1f;
            else
                return 0f;
        }
    }
}
