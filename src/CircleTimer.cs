/*
 * Countdown display with two modes. StartTimer runs a self-timed countdown from max in
 * FixedUpdate, showing whole and hundredth digits and a shrinking fill, then calls the callback
 * and hides. SetTimer and HideTimer instead let the caller set the digits and fill directly,
 * tracked by the separate flag isShow.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Syrilia.PelteVio {
	public class CircleTimer : MonoBehaviour {
		public Image Progress;
		public Text TimerLeft;
		public Text TimerRight;
		public Animator Anim;

		private float maxTime = 0;
		private float currentTime;
		private bool started = false;
		private System.Action endCallback;
		private bool isShow = false;

		public void StartTimer(float max, System.Action callback = null) {
			maxTime = max;
			started = true;
			currentTime = 0;
			Anim.Play("Show",0,0);
			endCallback = callback;
		}

		public void StopTimer() {
			if (!started) {
				return;
			}
			started = false;
			Anim.Play("Hide", 0, 0);
		}

		private void FixedUpdate() {
			if (!started) {
				return;
			}

			currentTime += Time.deltaTime;
			float cur = maxTime - currentTime;
			if (cur <= 0) {
				cur = 0;
				if (endCallback != null) {
					endCallback();
				}
				StopTimer();
			}
			TimerLeft.text = System.Math.Floor(cur).ToString();
			// For cur 3.456 the left shows 3, and (0.456×100) floored shows "45" on the right,
			// padded to two digits.
			TimerRight.text = System.Math.Floor((cur - System.Math.Floor(cur)) * 100).ToString("00");
			Progress.fillAmount = 1f-currentTime / maxTime;
		}

		public void SetTimer(int _time, float _percent) {
			if (!isShow) {
				Anim.Play("Show", 0, 0f);
				isShow = true;
			}
			TimerLeft.text = _time.ToString();
			Progress.fillAmount = _percent;
		}

		public void HideTimer() {
			if (isShow) {
				isShow = false;
				Anim.Play("Hide", 0, 0);
			}
		}

	}
}
