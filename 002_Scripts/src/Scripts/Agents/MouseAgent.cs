/*
 * Declares the MouseAgent component type that MouseBreedingBehavior spawns from a prefab.
 */
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;
using UnityEngine.Serialization;

public class MouseAgent : MonoBehaviour
{
}
