/*
 * Declares a MonoBehaviour component type whose body is empty.
 */
using System;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

public class HumanAgent : MonoBehaviour
{
}
