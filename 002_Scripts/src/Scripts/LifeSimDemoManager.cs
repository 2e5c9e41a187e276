/*
 * Declares the demo manager as a Singleton, reached by GameSpeedButton through
 * Singleton<LifeSimDemoManager>.Instance.
 */
using CylaLor.Core;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.InfluenceMaps;
using UnityEngine;

public class LifeSimDemoManager : Singleton<LifeSimDemoManager>
{

}
