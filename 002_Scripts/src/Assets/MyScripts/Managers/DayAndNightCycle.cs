/*
 * Runs the game clock as a singleton. Each frame it advances the minutes, rolls over hours and
 * days, rotates the sun and prints the time, and other code reads the clock through GetHour and
 * GetMinute.
 */
using UnityEngine;
using TMPro;
using CylaLor.WiseFeline;

namespace CylaLor.UtilityAI.Sample
{
    public class DayAndNightCycle : Singleton<DayAndNightCycle>
    {
        [Tooltip("The number of minutes will pass on per second")]
        public float speedInMinutesPerSecond = 15.0f;
        Vector3 rot = Vector3.zero;
        [SerializeField]
        TMP_Text textMeshPro;


        [SerializeField]
        int StartHour;
        int hour;
        float minute;

        // Start is called before the first frame update
        void Start()
        {
            hour = StartHour;
        }

        public int GetHour()
        {
            return hour;
        }

        public int GetMinute()
        {
            // Rounding can give 60, as for 59.6, which is shown as 0 without advancing the hour.
            int m = (int)Mathf.Round(minute); 
            if (m == 60)
                m = 0;
            return m; 
        }

        // Update is called once per frame
        void Update()
        {
            // Maps the time of day onto the sun's pitch. At 6:00, 360 of 1440 minutes is a quarter
            // turn, so x = 270 - 90 = 180; noon gives 90 and midnight 270.
            rot.x = (270 - (((hour * 60) + minute) / 1440) * (360));
            transform.rotation = Quaternion.Euler(rot);

            minute += speedInMinutesPerSecond * Time.deltaTime;
            // Only one hour is added per frame, and any excess above 60 carries to later frames.
            if (minute >= 60)
            {
                hour++;
                minute -= 60;

                if (hour >= 24)
                {
                    hour -= 24;
                }

                // Shadows change only when the hour rolls over to 18 or 5, so until then the light
                // keeps its scene setting.
                if (hour == 18)
                {
                    GetComponent<Light>().shadows = LightShadows.None;
                }
                else if (hour == 5)
                {
                    GetComponent<Light>().shadows = LightShadows.Soft;
                }
            }
            textMeshPro.text = hour.ToString("00") + " : " + Mathf.Floor(minute).ToString("00");
        }
    }
}
