/*
 * Drives one selectable answer button. It stays invisible until MoveTo starts an eased movement
 * toward a target position, and it becomes pressable once it is nearly there. It reacts to its
 * assigned gamepad button, and also to extra pad buttons and the Q and W keys when flagged as the
 * answer. A press runs the registered callback, then plays the Selected animation and sound. Hide
 * plays the Hide animation instead, and AnimationEnd destroys the object when told either clip has
 * finished. The selected and inHiding flags keep presses, focus changes and hiding from
 * overlapping.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Rewired;

namespace Syrilia.PelteVio
{
    public class PhraseButton : MonoBehaviour
    {
        public Animator ButtonAnimator;
        public Text PhraseText;
        public Text PhraseTextPink;
        public Text TypeText;
        public Text ThemeText;
        public GameObject ThemeObj;
        public GameObject FinishObj;
        public Image ButtonPink;

        public FloatAnim FloatAnimCom;

        /// <summary>
        /// Time accumulated since the last MoveTo; reset there and advanced on each FixedUpdate
        /// step.
        /// </summary>
        private float movTime;
        public Vector2 movPos;
        /// <summary>
        /// startAnim keeps FixedUpdate idle until MoveTo is called, endAnim stops it once the
        /// button has settled, and started makes the show sound play only on the first moving step.
        /// </summary>
        private bool startAnim;
        private bool started;
        private bool endAnim;

        public GameObject CtlA;
        public GameObject CtlB;
        public GameObject CtlX;
        public GameObject CtlY;

        Rewired.Player player0;

        private DataManager.GamepadBtn PadButton;

        /// <summary>
        /// answer enables the extra inputs in Update. selected and inHiding are one-way latches set
        /// by OnPress or Hide that block later presses and focus animations. canPress stays false
        /// until the movement in FixedUpdate is nearly done.
        /// </summary>
        private bool answer;
        private bool selected;
        private bool canPress;
        private bool inToSpecial;
        private bool inHiding;

        private Action pressCallback;

        private void Awake()
        {
            // The finish marker starts hidden, and only SetPink(true) shows it.
            FinishObj.SetActive(false);
        }

        private void Start()
        {
            player0 = ReInput.players.GetPlayer(0);

            TypeText.gameObject.SetActive(GameManager.instance.ShowDebugType);

            // Starts fully transparent; FixedUpdate sets alpha to 1 on its first step after
            // MoveTo, so the button stays hidden until it begins moving.
            GetComponent<CanvasGroup>().alpha = 0;
        }

        public void SetAnswer(bool _ans)
        {
            answer = _ans;
        }

        public void SetGamepadButton(DataManager.GamepadBtn pad) {
            PadButton = pad;

            CtlA.SetActive(false);
            CtlB.SetActive(false);
            CtlX.SetActive(false);
            CtlY.SetActive(false);

            // Button glyphs are only shown in Windows and macOS standalone players; elsewhere all
            // four stay hidden, though Update still listens for PadButton on every platform.
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer) {
                switch (pad) {
                    case DataManager.GamepadBtn.PAD_A: {
                        CtlA.SetActive(true);
                        break;
                    }
                    case DataManager.GamepadBtn.PAD_B: {
                        CtlB.SetActive(true);
                        break;
                    }
                    case DataManager.GamepadBtn.PAD_X: {
                        CtlX.SetActive(true);
                        break;
                    }
                    case DataManager.GamepadBtn.PAD_Y: {
                        CtlY.SetActive(true);
                        break;
                    }
                }
            }
        }

        public void SetInToSpecial(bool v) {
            inToSpecial = v;
        }

        public void OnPress() {
            // A press is ignored in the special state, after hiding or selecting, or before the
            // entry movement has set canPress. Both latches are set before the callback, so a
            // second OnPress in the same frame, from the pad and Q together for example, is
            // dropped.
            if (inToSpecial) {
                return;
            }

            if (inHiding) {
                return;
            }

            if (selected) {
                return;
            }

            if (!canPress) {
                return;
            }

            selected = true;
            inHiding = true;

            FloatAnimCom.StopAnimation();

            // The callback runs before the Selected animation starts and sees the button already
            // marked selected.
            if (pressCallback != null) {
                pressCallback();
            }

            ButtonAnimator.Play("Selected", 0, 0);
            SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_OK);
        }

        public void Hide() {
            // Hide is one-shot, and it also does nothing after a press, because OnPress sets
            // inHiding too.
            if (inHiding) {
                return;
            }
            inHiding = true;

            ButtonAnimator.Play("Hide", 0, 0);
        }

        public void FocusIn() {
            // Focus animations are skipped once selected or hiding, so they can't replace the
            // Selected or Hide clip.
            if (selected) {
                return;
            }

            if (inHiding) {
                return;
            }

            ButtonAnimator.Play("OnFocus", 0, 0);
        }

        public void FocusOut() {
            if (selected) {
                return;
            }

            if (inHiding) {
                return;
            }

            ButtonAnimator.Play("OnFocusOut", 0, 0);
        }

        public void SetPhrase(DataManager.SinglePhrase _phrase, Color _themeColor) {
            // Both the normal and the pink text get the same formatted string, so SetPink can swap
            // between them.
            string phraseText = GameManager.replaceFontSize(_phrase.Phrase, 100);
            PhraseText.text = phraseText;
            PhraseTextPink.text = phraseText;
            TypeText.text = (_phrase.Common == true ? "尺稼ぎ" : "役");
            // Common phrases get no theme tag. Otherwise the tag is widened to the theme text's
            // preferred width plus 40 units of padding, keeping its height, and is tinted with the
            // given color.
            if (_phrase.Common == true) {
                ThemeObj.SetActive(false);
            }
            else {
                ThemeObj.SetActive(true);
                ThemeText.text = _phrase.Theme;
                ThemeObj.GetComponent<RectTransform>().sizeDelta = new Vector2(ThemeText.preferredWidth + 40, ThemeObj.GetComponent<RectTransform>().sizeDelta.y);
                ThemeObj.GetComponent<Image>().color = _themeColor;
            }
        }

        public void SetPink(bool value) {
            // Pink mode swaps the normal text for the pink one and shows the pink background and
            // the finish marker; false restores the normal look.
            ButtonPink.gameObject.SetActive(value);
            PhraseText.gameObject.SetActive(!value);
            PhraseTextPink.gameObject.SetActive(value);
            FinishObj.SetActive(value);
        }

        public void PressCallback(Action callback) {
            pressCallback = callback;
        }

        public void MoveTo(Vector2 pos) {
            // Restarts the entry movement toward pos. endAnim is never cleared, so after
            // FixedUpdate has marked the button settled, a later call only changes movPos and the
            // button does not move again.
            movPos = pos;
            movTime = 0;
            startAnim = true;
        }

        private bool _q_down = false;
        private bool _w_down = false;
        private void Update() {
            // Only the button flagged as the answer gets these inputs. Pad_Up and W also set
            // nextAnswer100 on the scene before pressing.
            if (answer) {
                if (player0.GetButtonDown("Pad_Down")) {
                    OnPress();
                }
                if (player0.GetButtonDown("Pad_Up")) {
                    GameSceneRef.nextAnswer100 = true;
                    OnPress();
                }

                // Q and W fire on release. Holding the key sets the flag, and the first frame it
                // is no longer held triggers one press per hold.
                if (Input.GetKey(KeyCode.Q)) {
                    _q_down = true;
                }
                else if (_q_down) {
                    _q_down = false;
                    OnPress();
                }

                if (Input.GetKey(KeyCode.W)) {
                    _w_down = true;
                }
                else if (_w_down) {
                    _w_down = false;
                    GameSceneRef.nextAnswer100 = true;
                    OnPress();
                }
            }

            // Every button also watches its own assigned pad button. A PadButton value outside the
            // four cases matches nothing.
            switch (PadButton) {
                case DataManager.GamepadBtn.PAD_A: {
                    if (player0.GetButtonDown("Pad_A")) {
                        OnPress();
                    }
                    break;
                }
                case DataManager.GamepadBtn.PAD_B: {
                    if (player0.GetButtonDown("Pad_B")) {
                        OnPress();
                    }
                    break;
                }
                case DataManager.GamepadBtn.PAD_X: {
                    if (player0.GetButtonDown("Pad_X")) {
                        OnPress();
                    }
                    break;
                }
                case DataManager.GamepadBtn.PAD_Y: {
                    if (player0.GetButtonDown("Pad_Y")) {
                        OnPress();
                    }
                    break;
                }
            }
        }

        public GameScene GameSceneRef;

        /// <summary>
        /// _cheat is set from outside through SetCheat, and _cheatBounce limits the bounce to once
        /// per button.
        /// </summary>
        bool _cheat = false;
        bool _cheatBounce = false;
        public void SetCheat(bool c) {
            _cheat = c;
        }

        void FixedUpdate()
        {
            if (!startAnim)
            {
                return;
            }

            if (endAnim)
            {
                return;
            }

            // Inside FixedUpdate, Time.deltaTime returns the fixed step length.
            movTime += Time.deltaTime;

            if (!started)
            {
                SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_SHOW);
                started = true;
            }

            GetComponent<CanvasGroup>().alpha = 1;

            Vector2 prePos = new Vector2(GetComponent<RectTransform>().anchoredPosition.x, GetComponent<RectTransform>().anchoredPosition.y);
            Vector2 lerpPos;
            // Each step covers 28% of the remaining distance. Starting 500 units away, the steps
            // move 140, 100.8, 72.6 and so on. The tenth step is the first under 10 units, which
            // enables pressing, and the movement ends once a step is under 0.01.
            lerpPos = Vector2.Lerp(prePos, movPos, 0.28f);
            GetComponent<RectTransform>().anchoredPosition = lerpPos;
            if (Vector2.Distance(prePos, lerpPos) < 10f) {
                canPress = true;

                //チートエフェクト
                if (_cheat && !_cheatBounce && !inHiding) {
                    // The bounce plays once, when the button first comes close to its target, and
                    // only if it is not hiding.
                    ButtonAnimator.Play("Bounce", 0, 0);
                    _cheatBounce = true;
                }
            }
            if (Vector2.Distance(prePos, lerpPos) < 0.01f) {
                endAnim = true;
            }
        }

        public void AnimationEnd(string animationName) {
            // Only these two clip names destroy the button; any other name is ignored.
            if (animationName == "PhraseButton_Hide" || animationName == "PhraseButton_Selected") {
                Destroy(transform.gameObject);
            }
        }
    }
}
