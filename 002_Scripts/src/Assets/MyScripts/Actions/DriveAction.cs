/*
 * Has a human drive a car smart object until a set hour. OnStart claims and uses slot 0 of the
 * chosen car, and CarBehavior turns that into a driving route. OnUpdate waits for the route to end
 * and the clock to reach endDrivingTime, then frees the car and succeeds.
 */
using UnityEngine;
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.SmartObjects;

namespace CylaLor.UtilityAI.Sample
{
    public class DriveAction : BlackboardActionWithSmartObjectTarget
    {
        [Tooltip("The hour that driving job ends")]
        public int endDrivingTime = 18;

        CarBehavior carBehavior;
        SmartObject carSmartObject;

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override void OnStart()
        {
            base.OnStart();

            carSmartObject = ChosenTarget.GetComponent<SmartObject>();
            carBehavior = ChosenTarget.GetComponent<CarBehavior>();
            if (carSmartObject.Claim(0, Brain.gameObject))
                carSmartObject.Use(0, Brain.gameObject);
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            if (carBehavior.IsDriving)
                return;

            // With the default 18, a car parked at 16:30 keeps the action running until 18:00,
            // while one parked at 19:00 finishes on that frame.
            if (Singleton<DayAndNightCycle>.Instance.GetHour() < endDrivingTime)
                return;

            carSmartObject.FreeAllSlots();

            ActionSucceeded();
        }
    }
}
