/*
 * Shows or hides a selection marker renderer on an agent, switching it on when the agent itself is
 * clicked.
 */
using UnityEngine;

namespace CylaLor.UtilityAI.Sample
{
    public class SelectedIndicator : MonoBehaviour
    {
        [SerializeField]
        private MeshRenderer IndicatorRenderer;
        void Awake()
        {
            // Throwing in Awake reveals a prefab with no renderer assigned as soon as it loads,
            // and the message names the object.
            if (IndicatorRenderer == null)
            {
                throw new System.Exception("IndicatorRenderer is not assigned: " + gameObject.name);
            }
        }

        // Update is called once per frame
        void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
                {
                    if (hit.collider.gameObject == gameObject)
                    {
                        // Clicking only turns the marker on; it stays visible until something
                        // calls DeselectAgent.
                        SelectAgent();
                    }
                }
            }
        }

        public void SelectAgent()
        {
            IndicatorRenderer.enabled = true;
        }

        public void DeselectAgent()
        {
            IndicatorRenderer.enabled = false;
        }
    }
}
