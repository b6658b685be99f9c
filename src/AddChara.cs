/*
 * Plays a character's enter, exit and idle animations on CharaAnimator, with Active as the gate:
 * Show methods return while Active, HideBottom and HideRightLong return unless Active, and DoBeat
 * replays Idle only while Active. Each entrance sets Active only after a delay passed to
 * CommonUtils.DelayMethod, so beats are ignored during that delay, and a second Show call in that
 * window is not blocked.
 */
using UnityEngine;

namespace Syrilia.PelteVio {
	public class AddChara : MonoBehaviour {
		public Animator CharaAnimator;
		private bool Active = false;
		public SpriteRenderer TargetImage;

		public void ShowLeft() {
			if (Active) {
				return;
			}
			StartCoroutine(CommonUtils.DelayMethod(0.3f, delegate () {
				Active = true;
			}));
			CharaAnimator.Play("ShowLeft", 0,0f);
		}

		public void ShowRight() {
			if (Active) {
				return;
			}
			StartCoroutine(CommonUtils.DelayMethod(0.3f, delegate () {
				Active = true;
			}));
			CharaAnimator.Play("ShowRight", 0,0f);
		}
		public void ShowRightLong() {
			if (Active) {
				return;
			}
			StartCoroutine(CommonUtils.DelayMethod(3.5f, delegate () {
				Active = true;
			}));
			CharaAnimator.Play("ShowRightLong", 0, 0f);
		}

		public void ShowBottom() {
			if (Active) {
				return;
			}
			StartCoroutine(CommonUtils.DelayMethod(0.3f, delegate () {
				Active = true;
			}));
			CharaAnimator.Play("ShowBottom", 0, 0f);
		}

		public void HideBottom() {
			if (!Active) {
				return;
			}
			Active = false;
			CharaAnimator.Play("HideBottom", 0, 0f);
		}

		public void HideRightLong() {
			if (!Active) {
				return;
			}
			Active = false;
			CharaAnimator.Play("HideRightLong", 0, 0f);
		}

		public void DoBeat() {
			if (Active) {
				CharaAnimator.Play("Idle", 0, 0f);
			}
		}

		/// <summary>
		/// Unlike HideBottom and HideRightLong, this plays even when the character is not active, and
		/// it cancels a pending entrance so the character stays hidden.
		/// </summary>
		public void Hide() {
			StopAllCoroutines();
			Active = false;
			CharaAnimator.Play("Hide", 0, 0f);
		}

		/// <summary>
		/// Swaps the portrait whether or not Active is set. It plays the long exit, then after a
		/// delay of 1 loads the Sprite at path pass from Resources and plays the long entrance,
		/// setting Active 3.5 later. Hide's StopAllCoroutines cancels both pending steps.
		/// </summary>
		public void SetImage(string pass) {
			Active = false;
			CharaAnimator.Play("HideRightLong", 0, 0f);
			StartCoroutine(CommonUtils.DelayMethod(1f, delegate () {
				Sprite sp = Resources.Load<Sprite>(pass);

				TargetImage.sprite = sp;

				CharaAnimator.Play("ShowRightLong", 0, 0f);
				StartCoroutine(CommonUtils.DelayMethod(3.5f, delegate () {
					Active = true;
				}));
			}));
		}

	}
}
