/*
 * Shows only the character objects for the current stage. Start hides all three lists, then
 * reactivates the list whose name matches GameManager.instance.StageName, and DoBeat restarts the
 * Idle clip on each beat.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syrilia.PelteVio {
	public class BaseChara : MonoBehaviour {
		/*ゲーム時キャラクター制御*/
		public Animator CharaAnimator;
		public List<GameObject> Stage1Chara;
		public List<GameObject> Stage2Chara;
		public List<GameObject> Stage3Chara;

		// Use this for initialization
		void Start() {
			setVisible(Stage1Chara, false);
			setVisible(Stage2Chara, false);
			setVisible(Stage3Chara, false);
			// Any other stage name leaves every list hidden.
			if (GameManager.instance.StageName=="Stage1") {
				setVisible(Stage1Chara, true);
			}
			if (GameManager.instance.StageName == "Stage2") {
				setVisible(Stage2Chara, true);
			}
			if (GameManager.instance.StageName == "Stage3") {
				setVisible(Stage3Chara, true);
			}
		}

		private void setVisible(List<GameObject> objects, bool value) {
			foreach (GameObject obj in objects) {
				obj.SetActive(value);
			}
		}
		public void DoBeat() {
			CharaAnimator.Play("Idle", 0, 0f);
		}
	}
}
