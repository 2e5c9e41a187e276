/*
 * A SteeringBehavior subclass that adds no members of its own.
 */
using CylaLor.WiseFeline.SmartObjects;
using UnityEngine;
using SteeringBehavior = CylaLor.WiseFeline.SmartObjects.SteeringBehavior;

public class CarBehavior : SteeringBehavior
{
}
