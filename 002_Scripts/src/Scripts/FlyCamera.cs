/*
 * Declares a component that Unity keeps paired with a Camera on the same GameObject.
 */
using UnityEngine;

namespace CylaLor.WiseFeline.LifeSimLight
{
    [RequireComponent(typeof(Camera))]
    public class FlyCamera : MonoBehaviour
    {
    }
}
