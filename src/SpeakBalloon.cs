/*
 * Destroys the balloon when told its SpeakBalloon_Show clip has finished; other names are ignored.
 */
using UnityEngine;

namespace Syrilia.PelteVio {
    public class SpeakBalloon : MonoBehaviour
    {

        public void AnimationEnd(string AnimationName) {
            if (AnimationName == "SpeakBalloon_Show") {
                Destroy(transform.gameObject);
            }
        }
    }
}
