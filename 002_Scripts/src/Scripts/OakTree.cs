/*
 * Spawns oak prefabs forever near this tree. Start fetches the influence map named OakSpawner and
 * starts a coroutine that repeatedly searches the map for a matching cell, places an oak there
 * with a small random offset, and then waits a random time.
 */
using System.Collections;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.InfluenceMaps;
using UnityEngine;
using Random = UnityEngine.Random;

public class OakTree : MonoBehaviour
{
    private InfluenceMapComponentBase oakMap;

    [SerializeField] private GameObject oakPrefab;

    private void Start()
    {
        oakMap = InfluenceMapCollection.Instance.GetMap("OakSpawner");
        StartCoroutine(SpawnOak());
    }

    public IEnumerator SpawnOak()
    {
        while (true)
        {
            // Looks for a cell whose value equals 0.5, starting from the tree's own cell; if none
            // is found, the loop only waits and tries again.
            if (oakMap.SearchForValueWithRandomStartingPoint(0.5f, SearchCondition.Equals,
                    oakMap.WorldToMapPosition(transform.position),3, out Vector2Int facingPoint))
            {
                Vector3 position = oakMap.MapToWorldPosition(facingPoint.x, facingPoint.y);
                // Sets a fixed height of 0.2, then jitters x and z by up to half a unit, so oaks
                // do not sit exactly on cell centers.
                position.y = 0.2f;

                position.x += Random.Range(-0.5f, 0.5f);
                position.z += Random.Range(-0.5f, 0.5f);
                Instantiate(oakPrefab, position, Quaternion.identity);
            }
            
            // The int overload of Random.Range excludes its maximum, so each wait is a whole
            // number from 20 to 149 seconds.
            yield return new WaitForSeconds(Random.Range(20, 150));
        }
    }
    
}
