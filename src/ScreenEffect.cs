/*
 * Controls two screen overlays. PlayShuchu loops one animation for a given number of seconds,
 * timed in Update, and PlayRedOnce plays the other once. StopAll returns both animators to Default
 * and stops the timer, so starting the timed effect, or letting it run out, also cuts off a red
 * effect that is still playing.
 */
using UnityEngine;

namespace Syrilia.PelteVio
{
    public class ScreenEffect : MonoBehaviour
    {
        public GameObject Shuchu;
        public GameObject Red;

        public Animator ShuchuAnim;
        public Animator RedAnim;

        private float _currentTime = 0;
        private float _maxTime;

        private bool _started = false;

        private void Start()
        {
            StopAll();
        }

        public void PlayShuchu(float time)
        {
            _maxTime = time;

            StopAll();

            ShuchuAnim.Play("Loop", 0, 0);

            _currentTime = 0;
            _started = true;
        }

        public void PlayRedOnce()
        {
            RedAnim.Play("Once", 0, 0);
        }

        public void StopAll()
        {
            RedAnim.Play("Default", 0, 0);
            ShuchuAnim.Play("Default", 0, 0);

            _started = false;
        }

        private void Update()
        {
            if (!_started)
            {
                return;
            }
            _currentTime += Time.deltaTime;
            // Stops on the first frame where the elapsed time exceeds the limit; with a time of 0,
            // that is the first frame.
            if (_maxTime < _currentTime)
            {
                StopAll();
            }
        }

    }
}
