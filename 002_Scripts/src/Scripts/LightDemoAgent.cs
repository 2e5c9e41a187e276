/*
 * Gives an agent four needs on its BlackBoard, Hunger, Energy, Bladder and Entertainment, and
 * publishes four target objects under the keys Bed, WC, Refrigerator and TV. Awake seeds the needs
 * and the targets, Start picks a drain rate per need, and Update lowers each need every frame.
 * Configure swaps the targets at runtime and republishes them at once.
 */
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;


public class LightDemoAgent : MonoBehaviour
{
    private BlackBoard myBlackBoard;
    
    [SerializeField] private GameObject bedGameObject;
    [SerializeField] private GameObject wcGameObject;
    [SerializeField] private GameObject refrigeratorGameObject;
    [SerializeField] private GameObject tvGameObject;


    /// <summary>
    /// Per-second drain rates, each chosen in Start between 0.01 and 0.02, so agents lose each need
    /// at their own pace.
    /// </summary>
    private float personalizedHunger;
    private float personalizedEnergy;
    private float personalizedBladder;
    private float personalizedEntertainment;
    
    private void Awake()
    {
        // Needs a BlackBoard on this GameObject; the float overload of Random.Range gives starting
        // needs in [0, 1].
        myBlackBoard = GetComponent<BlackBoard>();
        myBlackBoard.SetFloat("Hunger", Random.Range(0, 1f));
        myBlackBoard.SetFloat("Energy", Random.Range(0, 1f));
        myBlackBoard.SetFloat("Bladder", Random.Range(0, 1f));
        myBlackBoard.SetFloat("Entertainment", Random.Range(0, 1f));
        // Writes the inspector-assigned targets so they are on the blackboard before any Configure
        // call.
        ApplyTargetsToBlackboard();
    }
    
    private void Start()
    {
        personalizedHunger = Random.Range(0.01f, 0.02f);
        personalizedEnergy = Random.Range(0.01f, 0.02f);
        personalizedBladder = Random.Range(0.01f, 0.02f); 
        personalizedEntertainment = Random.Range(0.01f, 0.02f);
    }
    

    private void Update()
    {
        float hunger = myBlackBoard.GetFloat("Hunger");
        // The check runs before subtracting, so a need can end slightly below 0 on its last frame
        // and then stays there. Example: Hunger 0.5 at a rate of 0.015 reaches 0 after about 33
        // seconds.
        if (hunger > 0)
        {
            myBlackBoard.SetFloat("Hunger", hunger - (personalizedHunger*Time.deltaTime));
        }
        
        float energy = myBlackBoard.GetFloat("Energy");
        if (energy > 0)
        {
            myBlackBoard.SetFloat("Energy", energy - (personalizedEnergy*Time.deltaTime));
        }
        
        float bladder = myBlackBoard.GetFloat("Bladder");
        if (bladder > 0)
        {
            myBlackBoard.SetFloat("Bladder", bladder - (personalizedBladder*Time.deltaTime));
        }
        
        float entertainment = myBlackBoard.GetFloat("Entertainment");
        if (entertainment > 0)
        {
            myBlackBoard.SetFloat("Entertainment", entertainment - (personalizedEntertainment*Time.deltaTime));
        }

    }

    public void Configure(GameObject bed, GameObject wc, GameObject refrigerator, GameObject tv)
    {
        bedGameObject = bed;
        wcGameObject = wc;
        refrigeratorGameObject = refrigerator;
        tvGameObject = tv;
        ApplyTargetsToBlackboard();
    }

    private void ApplyTargetsToBlackboard()
    {
        // If Configure runs before Awake, this returns early and Awake later writes the stored
        // fields.
        if (myBlackBoard == null)
        {
            return;
        }

        myBlackBoard.SetGameObject("Bed", bedGameObject);
        myBlackBoard.SetGameObject("WC", wcGameObject);
        myBlackBoard.SetGameObject("Refrigerator", refrigeratorGameObject);
        myBlackBoard.SetGameObject("TV", tvGameObject);
    }
}
