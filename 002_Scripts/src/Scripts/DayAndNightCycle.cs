/*
 * Advances a game clock each frame, then rotates the sun transform from the hour and the day of
 * the year.
 */
using CylaLor.Core;
using UnityEngine;

public class DayAndNightCycle : Singleton<DayAndNightCycle>
{
    [SerializeField] private Transform sunTransform;
    [SerializeField] private float dayLengthInSeconds = 60.0f;
    
    private readonly int daysInYear = 365;
    private readonly float axisTILT = 23.4f;

    [SerializeField] [Range(0f, 24f)] private float currentTimeOfDay = 12.0f;
    [SerializeField] [Range(1, 365)] private int dayofdYear = 1;
    
    private void Update()
    {
        UpdateTimeOfDay();
        RotateSun();
    }
    
    private void UpdateTimeOfDay()
    {
         // One dayLengthInSeconds of real time covers 24 hours; with 60 seconds, each real second
         // adds 0.4 hours.
         currentTimeOfDay += (Time.deltaTime / dayLengthInSeconds) * 24;
    
         if (currentTimeOfDay >= 24)
         {
             currentTimeOfDay = 0;
             dayofdYear++;
         }
         
         if (dayofdYear > daysInYear)
         {
             dayofdYear = 1;
         }
    }
    
    private void RotateSun()
    {
        // 15 degrees per hour, so noon gives 180 and a full day 360.
        float sunAngle = currentTimeOfDay * 15;
        // Swings up to plus or minus 23.4 degrees over the year; day 365 gives sin(2π), which is
        // zero.
        float seasonalAngle = Mathf.Sin((dayofdYear / (float)daysInYear) * Mathf.PI * 2f) * axisTILT;
        
        sunTransform.rotation = Quaternion.Euler(sunAngle, 90, seasonalAngle);
    }


}
