/*
 * Starts the horizontal and vertical Loop clips on two Animators after separate random delays
 * between 0 and 1, so the two motions begin at different moments. Once both have started, Update
 * does nothing. With Animation off at Start, both play Stop instead and the loops never start.
 */
using UnityEngine;

namespace Syrilia.PelteVio {
	public class FloatAnim : MonoBehaviour {
		public Animator HorizontalAnimator;
		public Animator VerticalAnimator;

		private bool initiatedH = false;
		private bool initiatedV = false;
		private float startTimeH = 0;
		private float startTimeV = 0;
		private float waiting = 0;
		public bool Animation = true;

		void Start() {
			startTimeH = UnityEngine.Random.Range(0f, 10f) / 10f;
			startTimeV = UnityEngine.Random.Range(0f, 10f) / 10f;

			if (!Animation) {
				StopAnimation();
			}
		}

		public void StopAnimation() {
			HorizontalAnimator.Play("Stop", 0, 0f);
			VerticalAnimator.Play("Stop", 0, 0f);
		}

		void Update() {
			if (initiatedH == true && initiatedV == true) {
				return;
			}
			if (!Animation) {
				return;
			}

			waiting += Time.deltaTime;
			if (initiatedH == false && waiting > startTimeH) {
				HorizontalAnimator.Play("Loop", 0, 0f);
				initiatedH = true;
			}

			if (initiatedV == false && waiting > startTimeV) {
				VerticalAnimator.Play("Loop", 0, 0f);
				initiatedV = true;
			}
		}
	}
}
