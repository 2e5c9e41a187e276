/*
 * Moves and tints the object from blackboard values: a coroutine writes a random position, color
 * and speed every 1.5 seconds, and Update reads them back each frame, so the key strings in both
 * methods must match.
 */
using System.Collections;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;

namespace CylaLor.UtilityAI.Sample
{
    public class PlayWithBlackboard : MonoBehaviour
    {
        public BlackBoard blackboard;
        public BlackBoardChange colorChange;
        public BlackBoardChangeer changer;
        // Start is called before the first frame update
        private IEnumerator Start()
        {
            while (true)
            {
                // Integer arguments select the int overload, whose maximum is exclusive, so x
                // falls in -4..3 and z in -6..1.
                this.blackboard.SetVector3("position", new(Random.Range(-4, 4), Random.value * 2, Random.Range(-6, 2)));
                this.blackboard.SetVector3("color", new(Random.value, Random.value, Random.value));
                // Same int overload, so speed is only ever 3 or 4.
                this.blackboard.SetFloat("speed", Random.Range(3, 5));
                yield return new WaitForSeconds(1.5f);
            }

        }

        // Update is called once per frame
        void Update()
        {
            if (this.blackboard != null)
            {
                if (Input.GetKeyDown(KeyCode.Space))
                    this.colorChange.ApplyToBlackboard(this.blackboard);
                this.changer?.Update(this.blackboard);
                var position = this.blackboard.GetVector3("position");
                var _color = this.blackboard.GetVector3("color");
                var speed = this.blackboard.GetFloat("speed");
                var color = new Color(_color.x, _color.y, _color.z);
                // Slerp clamps t to 1; at speed 4 and 60 fps t is about 0.067, closing roughly 7%
                // of the remaining gap each frame.
                transform.position = Vector3.Slerp(transform.position, position, speed * Time.deltaTime);
                GetComponent<MeshRenderer>().material.color = color;
            }
        }
    }

}
