/*
 * Declares a plain MonoBehaviour; it does not derive from ConsiderationBase.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class MiceHomeHasFreeSlot : MonoBehaviour
{
}
