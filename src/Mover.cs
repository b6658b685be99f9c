/*
 * Eases a UI element's anchored position toward the target set by MoveTo. Each FixedUpdate moves
 * threshold (0.08 by default) of the remaining distance, and once a step is under 0.01 units it
 * snaps to the target and stops.
 */
using UnityEngine;

namespace Syrilia.PelteVio {
	public class Mover : MonoBehaviour {
		public float threshold = 0.08f;
		private Vector2 movPos;
		private float movTime;
		private bool startAnim;

		public void MoveTo(Vector2 pos) {
			movPos = pos;
			movTime = 0;
			startAnim = true;
		}

		private void FixedUpdate() {
			if (startAnim == false) {
				return;
			}
			movTime += Time.deltaTime;

			Vector2 start = new Vector2(GetComponent<RectTransform>().anchoredPosition.x, GetComponent<RectTransform>().anchoredPosition.y);
			Vector2 newpos = Vector2.Lerp(start, movPos, threshold);
			GetComponent<RectTransform>().anchoredPosition = newpos;

			if(Vector2.Distance(start, newpos) < 0.01) {
				GetComponent<RectTransform>().anchoredPosition = movPos;
				startAnim = false;
			}
		}
	}
}
