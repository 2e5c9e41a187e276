using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;


public class GameSpeedButton : MonoBehaviour
{
}
