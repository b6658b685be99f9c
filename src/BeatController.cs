/*
 * Plays a drum pattern and reports beats while the caller pumps DoBeatSound once per frame.
 * currentBar advances every BeatTime and wraps at 4, advancing currentSet, which also wraps at 4,
 * so the pattern repeats every 16 beats. currentBass and currentSnare count the hits already
 * played in the current beat, so each timed hit fires once as the elapsed time passes its offset.
 * Reset rewinds to the first beat, and HideBeatSound mutes the drums without stopping the
 * callbacks.
 */
using System;
using UnityEngine;

namespace Syrilia.PelteVio {
	public class BeatController : MonoBehaviour {
		public float BeatTime = 0.56f;
		private float beatTime_elapsed = 0;
		private int currentSet = 0;
		private int currentBar = 0;
		private int currentSnare = 0;
		private int currentBass = 0;
		private bool _isActiveBeat = false;
		private bool activeClap = false;
		private bool hideBeatSound = false;


		public void SetActiveBeat(bool _active) {
			this._isActiveBeat = _active;
		}

		public void SetBeatTime(float t) {
			BeatTime = t;
		}

		public bool isActiveBeat() {
			return _isActiveBeat;
		}

		public void Reset() {
			beatTime_elapsed = 0;
			currentSet = 0;
			currentBar = 0;
			currentBass = 0;
			currentSnare = 0;
		}

		public void SetActiveClap(bool _active) {
			this.activeClap = _active;
		}

		public void DoBeatSound(Action<int> beatCallback) {
			if (!_isActiveBeat) {
				return;
			}
			// Each condition pairs a beat index, an offset as a fraction of BeatTime, and a hit
			// count. For example, on currentBar 0 the bass hits at 0 and at 0.5×BeatTime (0.28
			// with the default 0.56). At most one bass and one snare hit play per call.
			if (hideBeatSound == false) {

				//Bass
				if ((currentBar == 0 && beatTime_elapsed >= BeatTime * 0 && currentBass == 0) ||
					(currentBar == 0 && beatTime_elapsed >= BeatTime * 0.5 && currentBass == 1) ||
					(currentBar == 1 && beatTime_elapsed >= BeatTime * 0.75 && currentBass == 0) ||
					(currentBar == 2 && beatTime_elapsed >= BeatTime * 0 && currentBass == 0) ||
					(currentBar == 2 && beatTime_elapsed >= BeatTime * 0.5 && currentBass == 1)) {
					SoundManager.instance.PlaySe(SoundManager.instance.NOTE_BASSDRUM);
					currentBass++;
				}

				//Snare
				if ((currentBar == 1 && beatTime_elapsed >= BeatTime * 0 && currentSnare == 0) ||
					(currentBar == 3 && beatTime_elapsed >= BeatTime * 0 && currentSnare == 0) ||
					(currentSet == 1 && currentBar == 3 && beatTime_elapsed >= BeatTime * 0.5 && currentSnare == 1) ||
					(currentSet == 1 && currentBar == 3 && beatTime_elapsed >= BeatTime * 0.75 && currentSnare == 2) ||
					(currentSet == 3 && currentBar == 3 && beatTime_elapsed >= BeatTime * 0.25 && currentSnare == 1) ||
					(currentSet == 3 && currentBar == 3 && beatTime_elapsed >= BeatTime * 0.5 && currentSnare == 2) ||
					(currentSet == 3 && currentBar == 3 && beatTime_elapsed >= BeatTime * 0.75 && currentSnare == 3)) {
					SoundManager.instance.PlaySe(SoundManager.instance.NOTE_SNARE);
					currentSnare++;
				}

				// elapsed is exactly 0 only on the first call after Reset or after a beat
				// rollover, so the clap and the callback fire once per beat.
				if (beatTime_elapsed == 0 && activeClap) {
					SoundManager.instance.PlaySe(SoundManager.instance.NOTE_CLAP);
				}

			}

			// This sits outside the hideBeatSound check, so callbacks keep time while the drums
			// are muted.
			if(beatTime_elapsed == 0) {
				beatCallback(currentBar);
			}

			beatTime_elapsed += Time.deltaTime;
			// Any time past BeatTime is dropped rather than carried into the next beat.
			if (beatTime_elapsed >= BeatTime) {
				beatTime_elapsed = 0;
				currentSnare = 0;
				currentBass = 0;
				currentBar++;
				if (currentBar >= 4) {
					currentBar = 0;
					currentSet++;
					if (currentSet >= 4) {
						currentSet = 0;
					}
				}
			}

		}

		public void HideBeatSound(bool _hide = true) {
			hideBeatSound = _hide;
		}


	}
}
