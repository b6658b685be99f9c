/*
 * Displays the score, combo, score pool and life bar in the header. The setters store targets and
 * raise flags, and Update eases each displayed value toward its target frame by frame until it
 * lands. Combo text changes at once unless the combo drops below 2; then the Hide clip plays, and
 * the new number is written when ComboAnimationEnd receives Header_Combo_Hide. ScoreComplete plays
 * the pool's Complete clip and stores a callback, which runs when ScorePoolAnimationEnd receives
 * ScorePool_Complete.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Syrilia.PelteVio {
	public class Header : MonoBehaviour {
		public Text Text_Score;
		public Text Text_Score_Outline;
		public Text Text_Combo;
		public Text Text_Combo_Outline;
		public Text Text_ScorePool;
		public Text Text_ScorePoolOutline;
		public Animator Anim_Score;
		public Animator Anim_Combo;
		public Animator Anim_ScorePool;

		public Image Image_Life;

		private int currentScore;
		private int currentLife;
		private int currentMaxLife;
		private int currentScorePool;
		private int displayScore = 0;
		private int displayCombo = 0;
		private int displayScorePool = 0;
		private bool lifeAnim = false;
		private bool scoreAnim = false;
		private bool scorePoolAnim = false;
		private const string ScoreDigit = "000000";
		private System.Action ScoreCompleteCallback;
		private bool comboHiding;

		void Start() {
			Text_Score.text = 0.ToString(ScoreDigit);
			Text_Combo.text = "0";
			Text_Score_Outline.text = Text_Score.text;
			Text_Combo_Outline.text = Text_Combo.text;

			displayScore = 0;
			displayScorePool = 0;
			displayCombo = 0;
		}

		public void SetScore(int score) {
			if (currentScore < score) {
				Anim_Score.Play("Increase", 0, 0f);
			}
			currentScore = score;
			scoreAnim = true;
		}

		public void SetScorePool(int score) {
			if (currentScorePool < score) {
				Anim_ScorePool.Play("Increase", 0, 0f);
			}
			// A pool reset to 0 hides the pool display, while the counter still eases down to 0.
			if (score == 0) {
				Anim_ScorePool.Play("Hide", 0, 0f);
			}
			currentScorePool = score;
			scorePoolAnim = true;
		}

		public void SetTime(int life, int maxLife) {
			currentLife = life;
			currentMaxLife = maxLife;
			lifeAnim = true;
		}

		public void SetCombo(int combo) {
			if (combo >= 2) {
				Anim_Combo.Play("Increase", 0, 0f);
			}

			// Hiding happens only on the step from a visible combo (2 or more) to below 2. For
			// example, 5 then 0 plays Hide and defers the text, while 1 then 0 updates the text at
			// once.
			if (combo < 2 && displayCombo >= 2) {
				Anim_Combo.Play("Hide", 0, 0f);
				comboHiding = true;
			} else {
				comboHiding = false;
			}

			displayCombo = combo;
			if (!comboHiding) {
				Text_Combo.text = displayCombo.ToString();
				Text_Combo_Outline.text = Text_Combo.text;
			}
		}

		void Update() {
			UpdateLife();
			UpdateScore();
			UpdateScorePool();
		}

		private void UpdateScore() {
			if (scoreAnim == false) {
				return;
			}
			// Closes one eighth of the gap per frame, rounded up so it always advances by at least
			// 1: from 0 to 80 it shows 10, 19, 27 and so on. When the target is below the display,
			// nothing changes.
			if (displayScore < currentScore) {
				displayScore = (int)(Mathf.Ceil(displayScore + (currentScore - displayScore) / 8f));
				if (displayScore == currentScore) {
					scoreAnim = false;
				}
				Text_Score.text = displayScore.ToString(ScoreDigit);
				Text_Score_Outline.text = Text_Score.text;
			}
		}
		private void UpdateScorePool() {
			if (scorePoolAnim == false) {
				return;
			}
			// Closes one sixth of the gap per frame, rounding toward the target so it lands exactly.
			// Rising from 0 to 60 goes 10, 19, …; falling from 60 to 0 goes 50, 41, …
			float next = displayScorePool + (currentScorePool - displayScorePool) / 6f;
			displayScorePool = (int)(currentScorePool > displayScorePool ? Mathf.Ceil(next) : Mathf.Floor(next));
			if (displayScorePool == currentScorePool) {
				scorePoolAnim = false;
			}

			Text_ScorePool.text = displayScorePool.ToString();
			Text_ScorePoolOutline.text = Text_ScorePool.text;
		}
		private void UpdateLife() {
			if (lifeAnim == false) {
				return;
			}

			// The target fill is the life fraction, e.g. 30 of 120 gives 0.25. Each frame closes a
			// fifth of the remaining gap, so falling from 1.0 it goes 0.85, 0.73 and so on, and
			// any overshoot snaps to the target.
			float max = (currentLife / (float)currentMaxLife);
			bool passed = false;

			if (Image_Life.fillAmount < max) {
				Image_Life.fillAmount += Mathf.Abs(max - Image_Life.fillAmount) * 0.2f;
				if (Image_Life.fillAmount > max) {
					passed = true;
				}
			} else {
				Image_Life.fillAmount -= Mathf.Abs(max - Image_Life.fillAmount) * 0.2f;
				if (Image_Life.fillAmount < max) {
					passed = true;
				}
			}
			if (passed) {
				Image_Life.fillAmount = max;
				lifeAnim = true;
			}
		}

		public void ScoreComplete(System.Action callback) {
			this.ScoreCompleteCallback = callback;
			Anim_ScorePool.Play("Complete", 0, 0f);
		}

		public void ScorePoolAnimationEnd(string animationName) {
			if (animationName == "ScorePool_Complete") {
				if (ScoreCompleteCallback != null) {
					ScoreCompleteCallback();
				}
			}
		}
		public void ComboAnimationEnd(string animationName) {
			if (animationName == "Header_Combo_Hide") {
				// Applies only an update deferred by SetCombo; displayCombo holds the latest combo
				// set during the Hide clip.
				if (comboHiding) {
					Text_Combo.text = displayCombo.ToString();
					Text_Combo_Outline.text = Text_Combo.text;
				}
			}
		}

	}
}
