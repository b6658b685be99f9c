/*
 * Shows a one-shot judgement popup. Show hides every rating image, tilts the popup by a random
 * angle except for Miss and Ok, then plays the matching phrase sound, image and clip. AnimationEnd
 * destroys the whole object whatever name it receives, so each instance serves one judgement.
 */
using UnityEngine;

namespace Syrilia.PelteVio {
	public class JudgeObject : MonoBehaviour {
		public GameObject BadImg;
		public GameObject OkImg;
		public GameObject GoodImg;
		public GameObject GreatImg;
		public GameObject PerfectImg;
		public GameObject Particle;
		public Animator Anim;

		public void Show(DataManager.JudgeType type) {
			BadImg.SetActive(false);
			OkImg.SetActive(false);
			GoodImg.SetActive(false);
			GreatImg.SetActive(false);
			PerfectImg.SetActive(false);

			if (type != DataManager.JudgeType.Miss && type != DataManager.JudgeType.Ok) {
				// The tilt is uniform between -35 and 35 degrees around Z.
				float r = Random.RandomRange(-35f, 35f);
				RectTransform rect = GetComponent<RectTransform>();
				rect.rotation = Quaternion.Euler(0, 0, r);
			}

			// Miss has no case here, so it shows no image and plays no sound. Only Bad deactivates
			// Particle, and Good plays the Great clip with its own image.
			switch (type) {
				case DataManager.JudgeType.Bad:
					SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_BAD);
					Particle.SetActive(false);
					BadImg.SetActive(true);
					Anim.Play("Bad", 0, 0f);
					break;
				case DataManager.JudgeType.Ok:
					SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_OK);
					OkImg.SetActive(true);
					Anim.Play("Ok", 0, 0f);
					break;
				case DataManager.JudgeType.Good:
					SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_GOOD);
					GoodImg.SetActive(true);
					Anim.Play("Great", 0, 0f);
					break;
				case DataManager.JudgeType.Great:
					SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_GREAT);
					GreatImg.SetActive(true);
					Anim.Play("Great", 0, 0f);
					break;
				case DataManager.JudgeType.Perfect:
					SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_PERFECT);
					PerfectImg.SetActive(true);
					Anim.Play("Perfect", 0, 0f);
					break;
			}

		}


		public void AnimationEnd(string animationName) {
			Destroy(transform.gameObject);
		}
	}
}
