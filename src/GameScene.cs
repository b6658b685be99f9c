/*
 * Runs one stage of a beat-driven phrase game as a Unity MonoBehaviour. It loads tuning from
 * DataManager, plays a scripted intro, then keeps offering four phrase buttons, queues the
 * player's picks and speaks one queued phrase on each beat numbered zero. FixedUpdate drives
 * everything: the BeatController callback speaks phrases, draws the countdown and advances the
 * beat-counted phases, while the per-frame switch spends the time limit. SpeakPhrase gathers
 * spoken phrases into currentTerm and asks CheckPhrases whether a set is complete, so points move
 * from ScorePool into Score. SetScore then steps _stageGrade through scenery changes that freeze
 * play through _inToSpecial, and running out of time or clearing the last stage shows ResultPopup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

namespace Syrilia.PelteVio
{
    public class GameScene : MonoBehaviour
    {

        public enum ThemeTiming
        {
            Speak,
            NewerStack,
        }

        /// <summary>
        /// Phases of a run. Initial and GameStart are timed in seconds by FixedUpdate. Intro,
        /// IntroStarted, IntroFinished and TermFinished are advanced per beat by updatePhase.
        /// PhraseSelect and PhraseSelected form the play loop, and GameFinished shows the results;
        /// every change goes through SetGamePhase.
        /// </summary>
        enum GamePhase : int
        {
            Initial,
            GameStart,
            Intro,
            IntroStarted,
            IntroFinished,
            TermStart,
            PhraseSelect,
            PhraseSelected,
            TermFinished,
            Adlib,
            Interlude,
            Outro,
            GameFinished,
        }

        float SelectTime = 10;
        /// <summary>
        /// Start overwrites both values from CommonParams.TimeLimit. SpeakPhrase clamps timeLeft to
        /// timeLeftMax after a recovery, the streak bonus in selectPhrase adds its 2 seconds
        /// without that clamp, and JudgeBad subtracts a fifth of the maximum.
        /// </summary>
        float timeLeftMax = 60;
        float timeLeft = 60;

        /// <summary>
        /// When set, the next GetPhrases call that has both same-set and common candidates makes
        /// the same-set phrase the answer, then clears the flag.
        /// </summary>
        public bool nextAnswer100 = false;

        /// <summary>
        /// Rewired player 0, fetched in Start and read in Update only for Pad_A once the result
        /// popup has finished animating.
        /// </summary>
        Rewired.Player player0;


        string bestTermStr = "";

        public Canvas SceneCanvas;

        /// <summary>
        /// Seconds per beat handed to Beat.SetBeatTime. It starts at SpeedDefault, drops by
        /// _speedUp every _speedUpCount spoken phrases and is clamped from below by _speedMax. With
        /// these initial values (0.56, 5, 0.05, 0.05) it reaches about 0.06 after 50 phrases, and
        /// the next step clamps it to 0.05.
        /// </summary>
        private float _currentBeatTime = 0.56f;

        /// <summary>
        /// These initial values only hold until Start replaces them from CommonParams.
        /// </summary>
        private float _speedDefault = 0.56f;
        private int _speedUpCount = 5;
        private float _speedUp = 0.05f;
        private float _speedMax = 0.05f;

        public BeatController Beat;
        /// <summary>
        /// Points at whichever background is showing (stage, special or final). It plays "Beat" on
        /// every beat and is reassigned at each scenery change.
        /// </summary>
        private Animator BackgroundAnimator;
        public BaseChara Chara;
        public AddChara CharaNakaoka;
        public AddChara CharaMiche;
        public AddChara CharaAudience;
        public GameObject BackgroundSpecial;
        public AddChara CharaSpecial;

        public Animator SpecialWhite;

        public Animator ButtonAreaAnim;
        public GameObject BackgroundFinal;
        public AddChara CharaFinal;

        public Animator BgFinalAnim;
        public GameObject BackgroundTheEnd;
        public Animator BgTheEndAnim;

        public CircleTimer TimerObj;
        public Header SceneHeader;
        public ScreenEffect ScEffect;
        public GameObject ButtonArea;
        public GameObject JudgeArea;

        public GameObject Bg_Stage1;
        public GameObject Bg_Stage2;
        public GameObject Bg_Stage3;

        public StartCutin _startCutin;

        public Result ResultPopup;

        /// <summary>
        /// Best completed set for the result popup. score is the ScorePool value when the set
        /// completed, and phraseFull holds the spoken text with the set's own phrase strings
        /// wrapped in yellow rich-text colour tags; the default phrase text remains if no set is
        /// ever completed.
        /// </summary>
        public class SingleResultBestPhrase
        {
            public int score = 0;
            public string phrase = "なし";
            public string phraseFull = "";
            public int yakuId = -1;
        }
        public SingleResultBestPhrase ResultBestPhrase = new SingleResultBestPhrase();

        public SaidPhraseArea SaidArea;

        private int bestTermScore = 0;

        private int maxCombo = 0;

        /// <summary>
        /// The buttons of the current offer. Their index matches currentPhrases and the id that
        /// selectPhrase receives, and the list is rebuilt on each entry into PhraseSelect.
        /// </summary>
        private List<PhraseButton> currentPhraseButtons = new List<PhraseButton>();

        public struct themeColor
        {
            public string theme;
            public Color mainColor;
            public Color bgColor;
        }

        /// <summary>
        /// One entry per distinct non-common theme, in the order the themes first appear in
        /// loadedPhrases at Start. The entry's index chooses its colour pair.
        /// </summary>
        public List<themeColor> ThemeColors = new List<themeColor>();


        /// <summary>
        /// Intro term being spoken during IntroStarted, counted from 1; introPhrase indexes the
        /// slot inside that term, up to four slots per term.
        /// </summary>
        private int introTerm = 1;

        /// <summary>
        /// Theme of the last non-common pick, compared with each new pick to count a streak in
        /// renzokuThemeCount.
        /// </summary>
        private string renzokuTheme = "";

        /// <summary>
        /// Pool that GetPhrases offers from. selectPhrase removes a picked phrase, SpeakPhrase puts
        /// an abandoned term's phrases back, and ReloadPhrases refills it when an offer cannot be
        /// built.
        /// </summary>
        private List<DataManager.SinglePhrase> loadedPhrases = new List<DataManager.SinglePhrase>();

        public Animator ThemeAnim;

        public Text ThemeText;

        public Text ThemeText2;

        public Text TextFix;

        public Text TextFixFull;

        public Animator PhraseSuccessAnim;

        public Text RecoverText;

        public Animator RecoverTextAnim;


        /// <summary>
        /// Write only through SetGamePhase, because its entry actions (building buttons, showing
        /// results) run only on a real change.
        /// </summary>
        private GamePhase currentPhase = GamePhase.Initial;

        private float GameTimer = 0f;

        public GameObject PhraseTopLeft;
        public GameObject PhraseBottomLeft;
        public GameObject PhraseTopRight;
        public GameObject PhraseBottomRight;

        void Start()
        {
            player0 = ReInput.players.GetPlayer(0);

            // Tuning from the common master; the beat time must be set before the beat starts in
            // GameStart.
            _speedDefault = DataManager.instance._CommonMaster.CommonParams.SpeedDefault;
            _speedUpCount = DataManager.instance._CommonMaster.CommonParams.SpeedUpCount;
            _speedUp = DataManager.instance._CommonMaster.CommonParams.SpeedUp;
            _speedMax = DataManager.instance._CommonMaster.CommonParams.SpeedMax;
            timeLeftMax = DataManager.instance._CommonMaster.CommonParams.TimeLimit;
            timeLeft = DataManager.instance._CommonMaster.CommonParams.TimeLimit;

            _currentBeatTime = _speedDefault;
            Beat.SetBeatTime(_currentBeatTime);

            PhraseButton created = Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/PhraseButton"), new Vector3(0, 0, 0), Quaternion.identity).GetComponent<PhraseButton>();
            JudgeObject j = Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/Judge"), new Vector3(0, 0, 0), Quaternion.identity, JudgeArea.transform).GetComponent<JudgeObject>();
            Destroy(created.gameObject);
            Destroy(j.gameObject);

            BackgroundSpecial.SetActive(false);
            BackgroundFinal.SetActive(false);
            BackgroundTheEnd.SetActive(false);

            // All three stage backgrounds are hidden first, then only the one matching StageName
            // is enabled and its Animator becomes the beat target.
            Bg_Stage1.SetActive(false);
            Bg_Stage2.SetActive(false);
            Bg_Stage3.SetActive(false);
            if (GameManager.instance.StageName == "Stage1")
            {
                Bg_Stage1.SetActive(true);
                BackgroundAnimator = Bg_Stage1.GetComponent<Animator>();
            }
            if (GameManager.instance.StageName == "Stage2")
            {
                Bg_Stage2.SetActive(true);
                BackgroundAnimator = Bg_Stage2.GetComponent<Animator>();
            }
            if (GameManager.instance.StageName == "Stage3")
            {
                Bg_Stage3.SetActive(true);
                BackgroundAnimator = Bg_Stage3.GetComponent<Animator>();
            }

            SceneHeader.SetScore(0);
            SceneHeader.SetCombo(0);
            SceneHeader.SetScorePool(0);

            timeLeft = timeLeftMax;
            UpdateTime();
            SoundManager.instance.PlaySe(SoundManager.instance.INGAME_IN);
            // Must run before the theme loop below, which reads loadedPhrases.
            ReloadPhrases();

            // Gives each non-common theme a colour pair by the order it first appears. For
            // example, themes A, B, A, C get the pairs for counts 0, 1 and 2. A fifth or later
            // theme takes the default pair, the same one GetThemeColor falls back to, and common
            // phrases get no entry.
            foreach (var _phrase in loadedPhrases)
            {
                if (!_phrase.Common)
                {
                    bool exist = false;
                    foreach (var tc in ThemeColors)
                    {
                        if (tc.theme == _phrase.Theme)
                        {
                            exist = true;
                            break;
                        }
                    }
                    if (!exist)
                    {
                        themeColor tc = new themeColor();
                        tc.theme = _phrase.Theme;
                        switch (ThemeColors.Count)
                        {
                            case 0: // 緑
                                tc.mainColor = new Color(0x00/(float)0xff, 0x41/(float)0xff, 0x07/(float)0xff, 0xff/(float)0xff);
                                tc.bgColor = new Color(0x00/(float)0xff, 0x80/(float)0xff, 0x0c/(float)0xff, 0xff/(float)0xff);
                                break;
                            case 1: // 青
                                tc.mainColor = new Color(0x00/(float)0xff, 0x10/(float)0xff, 0xa6/(float)0xff, 0xff/(float)0xff);
                                tc.bgColor = new Color(0x00/(float)0xff, 0x21/(float)0xff, 0xA8/(float)0xff, 0xff/(float)0xff);
                                break;
                            case 2: // 赤
                                tc.mainColor = new Color(0xa6/(float)0xff, 0x00/(float)0xff, 0x06/(float)0xff, 0xff/(float)0xff);
                                tc.bgColor = new Color(0xcd/(float)0xff, 0x00/(float)0xff, 0x0b/(float)0xff, 0xff/(float)0xff);
                                break;
                            case 3: // ピンク 紫？
                                tc.mainColor = new Color(0x99/(float)0xff, 0x00/(float)0xff, 0xa6/(float)0xff, 0xff/(float)0xff);
                                tc.bgColor = new Color(0xcc/(float)0xff, 0x00/(float)0xff, 0xcc/(float)0xff, 0xff/(float)0xff);
                                break;
                            default: // 白
                                tc.mainColor = new Color(0x3C/(float)0xff, 0x3C/(float)0xff, 0x3C/(float)0xff, 0xff/(float)0xff);
                                tc.bgColor = new Color(0xdc/(float)0xff, 0xdc/(float)0xff, 0xdc/(float)0xff, 0xff/(float)0xff);
                                break;
                        }
                        ThemeColors.Add(tc);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by theme text. An unknown theme, such as a common phrase's theme or an
        /// empty currentTheme, gets a fresh fallback pair that is not added to ThemeColors.
        /// </summary>
        private themeColor GetThemeColor(string Theme)
        {
            foreach (var tc in ThemeColors)
            {
                if (tc.theme == Theme)
                {
                    return tc;
                }
            }
            return new themeColor()
            {
                theme = Theme,
                mainColor = new Color(0x3C / (float)0xff, 0x3C / (float)0xff, 0x3C / (float)0xff, 0xff / (float)0xff),
                bgColor = new Color(0xdc / (float)0xff, 0xdc / (float)0xff, 0xdc / (float)0xff, 0xff / (float)0xff),
            };
        }

        /// <summary>
        /// Escape is read every frame it is held, but the _buttonPressed latch in GotoTitleScene
        /// lets only the first call fade out.
        /// </summary>
        void Update()
        {

            if (Input.GetKey(KeyCode.Escape))
            {
                GotoTitleScene();
            }

            // Pad_A leaves for the select scene only after the result animation has ended, so a
            // press during play is ignored.
            if (ResultPopup.IsAnimationEnded())
            {
                if (player0.GetButtonDown("Pad_A"))
                {
                    GotoSelectScene();
                }
            }

        }

        /// <summary>
        /// Inside FixedUpdate, Unity's Time.deltaTime returns the fixed timestep, so both the phase
        /// timers and timeLeft advance in fixed steps.
        /// </summary>
        void FixedUpdate()
        {
            GameTimer += Time.deltaTime;

            Beat.DoBeatSound((b) =>
            {
                CharaAudience.DoBeat();
                // During a white-flash transition only the audience keeps the beat. Background,
                // characters, speaking, the countdown and phase changes all pause, and _inSpecial
                // additionally stops the three stage characters.
                if (!_inToSpecial)
                {
                    BackgroundAnimator.Play("Beat", 0, 0);
                    if (!_inSpecial)
                    {
                        Chara.DoBeat();
                        CharaNakaoka.DoBeat();
                        CharaMiche.DoBeat();
                    }
                    CharaSpecial.DoBeat();
                    CharaFinal.DoBeat();

                    if (b == 0)
                    {
                        // Queued phrases are spoken only on beat zero and only in the play phases,
                        // so intro beats never consume the queue.
                        if (currentPhase == GamePhase.PhraseSelect || currentPhase == GamePhase.PhraseSelected || currentPhase == GamePhase.TermFinished)
                        {
                            SpeakPhrase();
                        }
                    }

                    // The countdown shows only after the first pick, while waiting in PhraseSelect
                    // with nothing queued. It displays 4 - b with fill (4 - b) / 4; b = 1 gives 3
                    // and 0.75. If the queue is still empty on the next beat zero, SpeakPhrase
                    // calls JudgeBad.
                    if (timeLeft > 0 && _firstSelected && currentPhase == GamePhase.PhraseSelect && SaidArea.GetSaidCount() == 0)
                    {
                        SoundManager.instance.PlaySe(SoundManager.instance.TIMECOUNT);

                        TimerObj.SetTimer(4 - b, (4 - b) / 4.0f);
                        if (4 - b == 0)
                        {
                            TimerObj.HideTimer();
                        }
                    }
                    else
                    {
                        TimerObj.HideTimer();
                    }

                    // Runs after SpeakPhrase, so a phase change takes effect only after this
                    // beat's phrase has been handled.
                    updatePhase();
                }
            });

            // PhraseSelected lasts one fixed step. All buttons, including the chosen one, are
            // hidden, and returning to PhraseSelect makes SetGamePhase build a fresh set of four.
            if (currentPhase == GamePhase.PhraseSelected)
            {
                foreach (var btn in currentPhraseButtons)
                {
                    btn.Hide();
                }
                SetGamePhase(GamePhase.PhraseSelect);
            }

            switch (currentPhase)
            {
                // phaseTimer counts seconds here but beats in updatePhase, and it is reset to zero
                // at each change. Initial waits one second, then GameStart waits another before
                // the beat starts and the intro begins.
                case GamePhase.Initial:
                    phaseTimer += Time.deltaTime;
                    if (phaseTimer > 1f)
                    {
                        phaseTimer = 0f;
                        SoundManager.instance.PlaySe(SoundManager.instance.INGAME_START);
                        SetGamePhase(GamePhase.GameStart);

                        ScEffect.PlayShuchu(2f);
                    }
                    break;
                case GamePhase.GameStart:
                    phaseTimer += Time.deltaTime;
                    if (phaseTimer > 1f)
                    {
                        phaseTimer = 0f;
                        Beat.SetActiveBeat(true);
                        _startCutin.Show();
                        SetGamePhase(GamePhase.Intro);
                    }
                    break;
                case GamePhase.TermStart:
                case GamePhase.PhraseSelect:
                case GamePhase.PhraseSelected:
                case GamePhase.TermFinished:
                    // Time is not spent during scenery transitions.
                    if (!_inToSpecial) {
                        timeLeft -= Time.deltaTime;
                    }
                    // On timeout the clock is clamped to zero, any offered buttons are hidden, and
                    // the game moves to GameFinished.
                    if (timeLeft <= 0)
                    {
                        timeLeft = 0;
                        if (currentPhase== GamePhase.PhraseSelect)
                        {
                            for (int i = 0; i < currentPhraseButtons.Count; i++)
                            {
                                currentPhraseButtons[i].Hide();
                            }
                        }
                        SetGamePhase(GamePhase.GameFinished);
                    }
                    UpdateTime();
                    break;
            }
        }

        /// <summary>
        /// Builds one button for slot id and slides it into place. Ids 0 to 3 map to top-left/X,
        /// top-right/Y, bottom-left/A and bottom-right/B; the button copies the slot's anchors.
        /// </summary>
        private PhraseButton CreatePhrase(int id, float delay, DataManager.SinglePhrase _phrase, bool answer)
        {
            GameObject _pos = null;
            DataManager.GamepadBtn gp = DataManager.GamepadBtn.PAD_A;
            switch (id)
            {
                case 0:
                    _pos = PhraseTopLeft;
                    gp = DataManager.GamepadBtn.PAD_X;
                    break;
                case 1:
                    _pos = PhraseTopRight;
                    gp = DataManager.GamepadBtn.PAD_Y;
                    break;
                case 2:
                    _pos = PhraseBottomLeft;
                    gp = DataManager.GamepadBtn.PAD_A;
                    break;
                case 3:
                    _pos = PhraseBottomRight;
                    gp = DataManager.GamepadBtn.PAD_B;
                    break;
            }
            PhraseButton _btn = Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/PhraseButton"), new Vector3(0, 0, 0), Quaternion.identity, ButtonArea.transform).GetComponent<PhraseButton>();
            _btn.GetComponent<RectTransform>().anchorMin = _pos.GetComponent<RectTransform>().anchorMin;
            _btn.GetComponent<RectTransform>().anchorMax = _pos.GetComponent<RectTransform>().anchorMax;
            _btn.SetPhrase(_phrase, GetThemeColor(_phrase.Theme).mainColor);
            _btn.SetGamepadButton(gp);
            _btn.SetAnswer(answer);
            _btn.GameSceneRef = this;
            // Pink marks a phrase that, picked now, would be the last one completing a set (see
            // IsTermEnd).
            if (IsTermEnd(_phrase))
            {
                _btn.SetPink(true);
            }
            Vector2 goalPos = new Vector2(_pos.GetComponent<RectTransform>().anchoredPosition.x, _pos.GetComponent<RectTransform>().anchoredPosition.y);
            // Even ids (left column) start 300 units further left and odd ids 300 units further
            // right. After the delay they move to the slot's own position.
            Vector2 movPos = new Vector2(goalPos.x - 300 * ((id % 2 == 0) ? 1 : -1), goalPos.y);
            _btn.GetComponent<RectTransform>().anchoredPosition = movPos;
            StartCoroutine(CommonUtils.DelayMethod(delay, () =>
            {
                _btn.MoveTo(goalPos);
            }));

            return _btn;
        }

        /// <summary>
        /// No-op when the phase is unchanged, so entry actions run once per change.
        /// </summary>
        private void SetGamePhase(GamePhase phase)
        {
            if (currentPhase == phase)
            {
                return;
            }
            currentPhase = phase;

            switch (phase)
            {
                case GamePhase.PhraseSelect:
                    int id = 0;
                    // GetPhrases picks the four phrases and may set answerPhrase. If it left it
                    // empty, a random one of the four is used, since Unity's integer Random.Range
                    // excludes the maximum and gives 0 to 3.
                    currentPhrases = GetPhrases();
                    currentPhraseButtons.Clear();
                    if (answerPhrase == "")
                    {
                        answerPhrase = currentPhrases[UnityEngine.Random.RandomRange(0, 4)].Phrase;
                    }
                    foreach (var singlePhrase in currentPhrases)
                    {
                        float delay = 0.1f;
                        // Buttons appear staggered by 0.1 s, starting at 0.1 s. A button is
                        // flagged as the answer by matching phrase text with answerPhrase.
                        PhraseButton created = CreatePhrase(id, delay + id * 0.1f, singlePhrase, answerPhrase == singlePhrase.Phrase);
                        // A per-iteration copy, so each button's callback reports its own index
                        // rather than the final loop value.
                        int selectid = id;
                        created.PressCallback(() =>
                        {
                            selectPhrase(selectid, created.movPos);
                        });
                        currentPhraseButtons.Add(created);
                        id++;
                    }
                    break;
                case GamePhase.GameFinished:
                    // Stops the beat and the music and shows Score and maxCombo together with the
                    // best set recorded so far.
                    Beat.SetActiveBeat(false);
                    SoundManager.instance.StopBgm();
                    ResultPopup.Show(Score, maxCombo);
                    ResultPopup.SetBest(ResultBestPhrase.phrase, ResultBestPhrase.phraseFull, ResultBestPhrase.score);
                    break;
            }
        }

        /// <summary>
        /// Shared by the seconds-based and beat-based phases; each transition that uses it resets
        /// it.
        /// </summary>
        private float phaseTimer = 0;

        private const ThemeTiming themeTiming = ThemeTiming.NewerStack;

        /// <summary>
        /// Committed points. ScorePool holds the open term's points until SpeakPhrase multiplies
        /// them by the combo factor and adds them here.
        /// </summary>
        private int Score;

        private int Combo = 0;

        private int ScorePool = 0;

        private bool _q_down = false;

        int introPhrase = 0;
        /// <summary>
        /// Makes sure the intro lines are queued only once.
        /// </summary>
        bool introCreated = false;

        List<DataManager.SinglePhrase> currentPhrases = new List<DataManager.SinglePhrase>();

        /// <summary>
        /// Beat-driven phase logic, called from the beat callback in FixedUpdate.
        /// </summary>
        void updatePhase()
        {
            switch (currentPhase)
            {
                case GamePhase.Intro:
                    phaseTimer += 1;
                    // On the sixth intro beat, every non-empty intro line of every term is queued
                    // into SaidArea, 0.15 s apart. order counts across terms. For example, term 1
                    // ["a", "", "b"] and term 2 ["c"] queue a, b, c at 0, 0.15 and 0.3 s with
                    // voice ids ending _intro_0 to _intro_2.
                    if (phaseTimer >= 6 && !introCreated)
                    {
                        introCreated = true;
                        int term = 1;
                        int order = 0;
                        while (DataManager.instance.IsIntroPhraseExist(GameManager.instance.StageName, term))
                        {
                            string[] phrases = DataManager.instance.GetIntroPhrase(GameManager.instance.StageName, term);
                            for (int i = 0; i < phrases.Length; i++)
                            {
                                string single = phrases[i];
                                if (single != "")
                                {
                                    // Copied so each delayed callback keeps its own order number;
                                    // single is already a fresh variable per iteration.
                                    int o = order;
                                    this.StartCoroutine(CommonUtils.DelayMethod((0.15f) * order, () =>
                                    {
                                        DataManager.SinglePhrase _s = new DataManager.SinglePhrase();
                                        _s.Phrase = single;
                                        _s.VoiceId = string.Format("{0}_intro_{1}", GameManager.instance.StageName, o);
                                        SaidArea.CreateSaidPhrase(_s, GetThemeColor(_s.Theme).mainColor);
                                    }));
                                    order++;
                                }
                            }
                            term++;
                        }
                    }
                    // Two beats after queuing, the spoken part of the intro starts.
                    if (phaseTimer >= 8)
                    {
                        phaseTimer = 0f;
                        SetGamePhase(GamePhase.IntroStarted);
                    }
                    break;
                case GamePhase.IntroStarted:
                    // Each beat shows the balloon for one slot of the current term and calls
                    // SaidArea.Say; empty or missing slots take a beat with no balloon. After four
                    // slots it moves to the next term, and when none exists it plays the scratch
                    // sound and ends the intro.
                    if (DataManager.instance.IsIntroPhraseExist(GameManager.instance.StageName, this.introTerm))
                    {
                        string[] phrases = DataManager.instance.GetIntroPhrase(GameManager.instance.StageName, this.introTerm);
                        if (phrases.Length > introPhrase && phrases[introPhrase] != "")
                        {
                            CreateSpeakBalloon(phrases[introPhrase], new Vector2(UnityEngine.Random.RandomRange(200f, 600f) * (UnityEngine.Random.RandomRange(0, 2) == 0 ? 1 : -1), UnityEngine.Random.RandomRange(-300f, 300f)));
                            SaidArea.Say();
                        }

                        introPhrase++;
                        if (introPhrase == 4)
                        {
                            introPhrase = 0;
                            introTerm++;
                            if (!DataManager.instance.IsIntroPhraseExist(GameManager.instance.StageName, this.introTerm)) {
                                SoundManager.instance.PlaySe(SoundManager.instance.SCRATCH_1);
                                SetGamePhase(GamePhase.IntroFinished);
                            }
                        }
                    }
                    else
                    {
                        // A stage whose first intro term does not exist skips straight to
                        // IntroFinished.
                        SetGamePhase(GamePhase.IntroFinished);
                    }
                    break;
                case GamePhase.IntroFinished:
                    // Clears what the intro left in SaidArea before the first real offer.
                    SaidArea.ResetSaid();
                    SetGamePhase(GamePhase.PhraseSelect);
                    break;
                case GamePhase.TermStart:
                    break;
                case GamePhase.PhraseSelect:
                    break;
                case GamePhase.PhraseSelected:
                    break;
                case GamePhase.TermFinished:
                    // Waits until more than three beats have passed, then offers new buttons.
                    phaseTimer += 1;
                    if (phaseTimer > 3)
                    {
                        phaseTimer = 0;
                        SetGamePhase(GamePhase.PhraseSelect);
                    }
                    break;
            }
        }

        /// <summary>
        /// _firstSelected enables the countdown and the Bad judge. _sayCount counts spoken phrases
        /// toward the next speed-up. _lastSuccess records whether the last spoken phrase completed
        /// a set.
        /// </summary>
        private bool _firstSelected = false;
        private int _sayCount = 0;
        private bool _lastSuccess = false;

        void selectPhrase(int id, Vector2 btnPos)
        {
            // Only acts in PhraseSelect. The phase changes to PhraseSelected at once, so a second
            // press before the next fixed step is ignored.
            if (currentPhase == GamePhase.PhraseSelect)
            {
                _firstSelected = true;
                DataManager.SinglePhrase _phrase = currentPhrases[id];
                // The picked phrase leaves the pool, so it is not offered again until a reload or
                // until SpeakPhrase puts an abandoned term back.
                loadedPhrases.Remove(_phrase);

                for (int i = 0; i < currentPhraseButtons.Count; i++)
                {
                    if (id != i)
                    {
                        currentPhraseButtons[i].Hide();
                    }
                }

                SetGamePhase(GamePhase.PhraseSelected);

                Color selectColor = GetThemeColor(_phrase.Theme).mainColor;
                // A common phrase takes the colour of the latest queued non-common phrase. With
                // none queued, it takes currentTheme's colour.
                if (_phrase.Common)
                {
                    int prevCount = SaidArea.GetSelectedPhrases().Count;
                    bool haveTheme = false;
                    for (int i = prevCount - 1; i >= 0; i--)
                    {
                        if (!SaidArea.GetSelectedPhrases()[i].Common)
                        {
                            selectColor = GetThemeColor(SaidArea.GetSelectedPhrases()[i].Theme).mainColor;
                            haveTheme = true;
                            break;
                        }
                    }
                    if (!haveTheme)
                    {
                        selectColor = GetThemeColor(currentTheme).mainColor;
                    }
                    // For a common pick, the streak counter rises whenever a non-common phrase is
                    // queued, whatever its theme, and resets otherwise.
                    if (haveTheme)
                    {
                        renzokuThemeCount += 1;
                        if (renzokuThemeCount == 3)
                        {
                            renzokuThemeCount = 0;
                            timeLeft += 2;
                        }
                    }
                    else
                    {
                        renzokuThemeCount = 0;
                    }
                }
                else
                {
                    // For a non-common pick, a new theme restarts the count at 0. Themes A, A, A,
                    // A count 0, 1, 2, 3, so the fourth pick in a row adds 2 seconds and resets
                    // the count.
                    if (_phrase.Theme == renzokuTheme)
                    {
                        renzokuThemeCount += 1;
                    }
                    else
                    {
                        renzokuTheme = _phrase.Theme;
                        renzokuThemeCount = 0;
                    }
                    if (renzokuThemeCount == 3)
                    {
                        renzokuThemeCount = 0;
                        timeLeft += 2;
                    }
                }

                // The theme banner restarts its Show animation and recolours only when a
                // non-common pick changes the displayed theme.
                if (!_phrase.Common && ThemeText.text != _phrase.Theme)
                {
                    // お題を更新
                    ThemeAnim.Play("Show", 0, 0);
                    ThemeText.text = _phrase.Theme;
                    ThemeText2.text = ThemeText.text;
                    SetThemeColor(_phrase.Theme);
                }

                // The voice id is written onto the phrase object before it is queued. Common
                // phrases use their Id, and set phrases use stage, Id and Pos.
                if (_phrase.Common)
                {
                    _phrase.VoiceId = string.Format("common_{0}", _phrase.Id);
                }
                else
                {
                    _phrase.VoiceId = string.Format("{0}_yaku_{1}_{2}", GameManager.instance.StageName, _phrase.Id, _phrase.Pos);
                }
                SaidArea.CreateSaidPhrase(_phrase, selectColor);

            }
        }

        /// <summary>
        /// The balloon is parented to JudgeArea, starts at the centre and slides to goalPos. The
        /// prefab must have a Body/Text child for the message.
        /// </summary>
        void CreateSpeakBalloon(string message, Vector2 goalPos)
        {
            GameObject obj = Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/SpeakBalloon"), new Vector3(0, 0, 0), Quaternion.identity, JudgeArea.transform);
            obj.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
            obj.GetComponent<Mover>().MoveTo(goalPos);
            obj.transform.Find("Body").Find("Text").GetComponent<Text>().text = message;
            SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_SELECT);
        }

        /// <summary>
        /// Theme of the last spoken non-common phrase. A different theme arriving marks the end of
        /// the previous term.
        /// </summary>
        private string currentTheme = "";

        /// <summary>
        /// Called on each beat zero of the play phases. It speaks the next queued phrase, adds
        /// points to the pool, and either closes the term on a completed set or an abandoned theme,
        /// or adds the phrase to currentTerm.
        /// </summary>
        void SpeakPhrase()
        {
            if (SaidArea.GetSaidCount() != 0)
            {
                // Combo rises with every spoken phrase, before the term is judged, so the commit
                // multiplier below includes this phrase.
                SetCombo(Combo + 1);
                DataManager.SinglePhrase single = SaidArea.Say();

                bool createTerm = false;
                bool addScore = false;
                bool resetCombo = false;

                if (!single.Common && single.Theme != currentTheme)
                {
                    currentTheme = single.Theme;
                    // Switching theme with an unfinished term abandons it: its pool is still
                    // committed but the combo resets, and its phrases return to the pool to be
                    // offered again.
                    if (currentTerm.Count > 0 && !_lastSuccess)
                    {
                        // 終わったのにまだ役揃ってないとか間違えたときダメ
                        addScore = true;
                        resetCombo = true;
                        foreach (var term in currentTerm)
                        {
                            loadedPhrases.Add(term);
                        }
                    }
                }

                // x is 160 to 320 units to either side and y is within ±280. The same point places
                // the judge mark on success.
                Vector2 goalPos = new Vector2(UnityEngine.Random.RandomRange(160f, 320f) * (UnityEngine.Random.RandomRange(0, 2) == 0 ? 1 : -1), UnityEngine.Random.RandomRange(-280f, 280f));
                CreateSpeakBalloon(single.Phrase, goalPos);

                if (this.currentTheme == single.Theme || single.Common)
                {
                    // Multiplier is Combo × ScoreCombo but never below 1. With ScoreCombo 0.5, a
                    // combo of 1 gives 1 and a combo of 6 gives 3; the product is rounded up.
                    float combomulti = System.Math.Max(this.Combo * DataManager.instance._CommonMaster.CommonParams.ScoreCombo, 1);

                    if (single.Common)
                    {
                        SetScorePool(this.ScorePool + (int)Mathf.Ceil(DataManager.instance._CommonMaster.CommonParams.SpeakScoreShaku * combomulti));
                    }
                    else
                    {
                        SetScorePool(this.ScorePool + (int)Mathf.Ceil(DataManager.instance._CommonMaster.CommonParams.SpeakScoreYaku * combomulti));
                    }
                }

                _sayCount++;
                // Every _speedUpCount spoken phrases the beat shortens by _speedUp, clamped at
                // _speedMax.
                if (_sayCount == _speedUpCount)
                {
                    _sayCount = 0;
                    _currentBeatTime -= _speedUp;
                    if (_currentBeatTime < _speedMax)
                    {
                        _currentBeatTime = _speedMax;
                    }
                    Beat.SetBeatTime(_currentBeatTime);
                }

                //揃ったかチェック

                List<DataManager.SinglePhrase> checkPhrases = new List<DataManager.SinglePhrase>();

                foreach (var term in this.currentTerm)
                {
                    checkPhrases.Add(term);
                }
                // The open term plus this phrase, judged without lastCheck.
                checkPhrases.Add(single);

                checkedPhrases _checked = CheckPhrases(checkPhrases);

                _lastSuccess = false;

                if (_checked.success)
                {
                    _lastSuccess = true;

                    TextFix.text = _checked.successPhrases;
                    TextFixFull.text = _checked.successPhrasesFull;
                    // Base points for a completed set are set phrases × ScoreYaku plus common
                    // phrases inside it × ScoreShaku, multiplied by ScoreOrder when the set was
                    // spoken in position order.
                    float newScore = (_checked.yakuCount * DataManager.instance._CommonMaster.CommonParams.ScoreYaku + _checked.shakuCount * DataManager.instance._CommonMaster.CommonParams.ScoreShaku);
                    PhraseSuccessAnim.Play("Success", 0, 0);

                    if (GameManager.instance.PlayVoice)
                    {
                        float delay = 0;
                        // Voice clips are chained: each starts after the summed lengths of the
                        // ones before it.
                        foreach (var single_pos in _checked.posList)
                        {
                            StartCoroutine(CommonUtils.DelayMethod(delay, () =>
                            {
                                SoundManager.instance.PlayVoice(string.Format("{0}_yaku_{1}_{2}", GameManager.instance.StageName, _checked.yakuId, single_pos));
                            }));
                            delay += SoundManager.instance.GetVoiceLength(string.Format("{0}_yaku_{1}_{2}", GameManager.instance.StageName, _checked.yakuId, single_pos));
                        }
                    }

                    if (_checked.sort)
                    {
                        CreateJudgeObj(DataManager.JudgeType.Perfect, goalPos);
                        newScore *= DataManager.instance._CommonMaster.CommonParams.ScoreOrder;
                        SoundManager.instance.PlaySe(SoundManager.instance.SCRATCH_1);
                        ScEffect.PlayShuchu(2f);
                    }
                    else
                    {
                        CreateJudgeObj(DataManager.JudgeType.Great, goalPos);
                    }

                    SetScorePool(this.ScorePool + (int)Mathf.Ceil(newScore));

                    int recoveredTime = 0;

                    // Time recovered depends on the set size: 4 or more, 3 or 2 phrases use
                    // Recover4, Recover3 and Recover2. A one-phrase set recovers 0, though the
                    // "+0" text still shows.
                    if (_checked.yakuCount >= 4)
                    {
                        recoveredTime = DataManager.instance._CommonMaster.CommonParams.Recover4;
                    }
                    else if (_checked.yakuCount == 3)
                    {
                        recoveredTime = DataManager.instance._CommonMaster.CommonParams.Recover3;
                    }
                    else if (_checked.yakuCount == 2)
                    {
                        recoveredTime = DataManager.instance._CommonMaster.CommonParams.Recover2;
                    }

                    timeLeft += recoveredTime;

                    this.RecoverText.text = string.Format("+{0}秒", recoveredTime);
                    this.RecoverTextAnim.Play("Show", 0, 0);

                    if (timeLeft > timeLeftMax)
                    {
                        timeLeft = timeLeftMax;
                    }

                    UpdateTime();

                    createTerm = true;
                    resetCombo = true;

                    // The best phrase is judged on the pool, which already holds newScore.
                    if (ScorePool > ResultBestPhrase.score)
                    {
                        SingleResultBestPhrase best = new SingleResultBestPhrase();
                        best.phrase = _checked.successPhrases;
                        best.score = ScorePool;
                        best.yakuId = _checked.yakuId;
                        // The spoken text, including any common phrases, is highlighted by
                        // wrapping each of the set's own phrase strings in yellow colour tags.
                        string hl = _checked.successPhrasesFull;
                        foreach (var singleString in DataManager.instance.GetPhraseString(GameManager.instance.StageName, _checked.yakuId))
                        {
                            if (singleString != null)
                            {
                                hl = hl.Replace(singleString, "<color=\"yellow\">" + singleString + "</color>");
                            }
                        }
                        best.phraseFull = hl;
                        ResultBestPhrase = best;
                    }
                }
                // Commit: the pool is multiplied by (ScoreCombo × Combo + 1) and added to Score.
                // With pool 100, ScoreCombo 0.5 and Combo 4 that gives 300. SetScore, and with it
                // the staging grades, runs only when the header's score animation calls back.
                if (createTerm || addScore)
                {
                    currentTerm.Clear();
                    SetScorePool((int)Mathf.Ceil(this.ScorePool * (DataManager.instance._CommonMaster.CommonParams.ScoreCombo * this.Combo + 1f)));
                    Score = Score + ScorePool;
                    SceneHeader.ScoreComplete(() =>
                    {
                        SetScore(Score);
                        SetScorePool(0);
                    });
                }
                // After a completed set the term starts empty. Otherwise this phrase joins the
                // term; after an abandoned theme it becomes the first phrase of the new one.
                if (!createTerm)
                {
                    currentTerm.Add(single);
                }
                // Reset after the commit so the multiplier above still used the streak.
                if (resetCombo)
                {
                    SetCombo(0);
                }
            }
            else
            {
                // Once the player has picked at least once, a beat zero with nothing queued is
                // judged Bad.
                if (_firstSelected)
                {
                    // 1回以上選択しているが、誰も喋ってない場合
                    JudgeBad();
                }
            }
        }

        void JudgeBad()
        {
            // Costs a fifth of the maximum, for example 12 s of 60. timeLeft may drop below zero
            // here; FixedUpdate clamps it and ends the game on its next step.
            timeLeft -= timeLeftMax / 5;
            UpdateTime();
            ScEffect.PlayRedOnce();
            CreateJudgeObj(DataManager.JudgeType.Bad, new Vector2(0, 0));
        }

        /// <summary>
        /// Spawns a judge mark under JudgeArea at pos, anchored position, and shows the given
        /// grade.
        /// </summary>
        JudgeObject CreateJudgeObj(DataManager.JudgeType type, Vector2 pos)
        {
            JudgeObject obj = Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/Judge"), new Vector3(0, 0, 0), Quaternion.identity, JudgeArea.transform).GetComponent<JudgeObject>();
            obj.GetComponent<RectTransform>().anchoredPosition = pos;
            obj.Show(type);

            return obj;
        }

        /// <summary>
        /// Rebuilds the pool from the "Common" list followed by the stage list. Whatever was
        /// removed or left over is discarded, so every phrase becomes available again.
        /// </summary>
        void ReloadPhrases()
        {
            loadedPhrases.Clear();

            foreach (var single in DataManager.instance.GetPhrases("Common"))
            {
                loadedPhrases.Add(single);
            }

            foreach (var single in DataManager.instance.GetPhrases(GameManager.instance.StageName))
            {
                loadedPhrases.Add(single);
            }
        }

        /// <summary>
        /// Chooses four phrases for the next offer and may set answerPhrase. sourceList is a
        /// shuffled working copy, and sourceListReturn is a copy that picked items are removed
        /// from, so loadedPhrases itself is not changed here.
        /// </summary>
        private List<DataManager.SinglePhrase> GetPhrases(bool autoReload = true)
        {
            List<DataManager.SinglePhrase> sourceList = new List<DataManager.SinglePhrase>();
            List<DataManager.SinglePhrase> sourceListReturn = new List<DataManager.SinglePhrase>();

            foreach (var single in loadedPhrases)
            {
                sourceList.Add(single);
                sourceListReturn.Add(single);
            }

            List<DataManager.SinglePhrase> retList = new List<DataManager.SinglePhrase>();

            sourceList.Shuffle();

            // The open term plus everything already queued: the sequence the next pick would
            // extend.
            List<DataManager.SinglePhrase> checkPhrases = new List<DataManager.SinglePhrase>();

            foreach (var term in this.currentTerm)
            {
                checkPhrases.Add(term);
            }
            foreach (var phrase in SaidArea.GetSelectedPhrases())
            {
                checkPhrases.Add(phrase);
            }

            checkedPhrases checked2 = CheckPhrases(checkPhrases, true);

            // On the first offer, or when the queued sequence already completes a set with nothing
            // after it, only set openers are offered: non-common phrases with Pos 1.
            if (!firstPhrase || (checked2.success && checked2.noPhraseAfterSuccess))
            {
                firstPhrase = true;
                List<DataManager.SinglePhrase> firstPhrases = new List<DataManager.SinglePhrase>();
                foreach (var single in sourceList)
                {
                    if (!single.Common && single.Pos == 1)
                    {
                        firstPhrases.Add(single);
                        sourceListReturn.Remove(single);
                    }
                }
                firstPhrases.Shuffle();

                sourceList = sourceListReturn;

                // With fewer than four openers, it reloads the pool and retries once. autoReload
                // false stops the retry from recursing again.
                if (autoReload && firstPhrases.Count < 4)
                {
                    ReloadPhrases();
                    return GetPhrases(false);
                }

                // Empty answerPhrase lets SetGamePhase pick a random answer among the openers.
                answerPhrase = "";
                retList = firstPhrases.GetRange(0, 4);
                retList.Shuffle();
                return retList;
            }
            else
            {
                //現在のフレーズと同じやくを探す
                int themeId = -1;
                string themeTheme = "";
                // The loop keeps overwriting, so the set Id of the last non-common phrase in the
                // sequence is the one that counts.
                foreach (var phrase in checkPhrases)
                {
                    if (!phrase.Common)
                    {
                        themeId = phrase.Id;
                        themeTheme = phrase.Theme;
                    }
                }

                List<DataManager.SinglePhrase> mustList = new List<DataManager.SinglePhrase>();
                List<DataManager.SinglePhrase> commonList = new List<DataManager.SinglePhrase>();
                foreach (var single in sourceList)
                {
                    if (single.Id == themeId && !single.Common)
                    {
                        mustList.Add(single);
                    }
                    if (single.Common)
                    {
                        commonList.Add(single);
                    }
                }
                mustList.Shuffle();
                commonList.Shuffle();

                if (autoReload)
                {
                    // Reloads and retries once when the pool has fewer than four phrases or has
                    // neither a same-set nor a common phrase.
                    if (sourceList.Count < 4 || (mustList.Count == 0 && commonList.Count == 0))
                    {
                        ReloadPhrases();
                        return GetPhrases(false);
                    }
                }

                answerPhrase = "";

                // The answer is chosen only when both kinds exist. If only one kind exists,
                // answerPhrase stays empty and SetGamePhase picks randomly.
                if (mustList.Count > 0 && commonList.Count > 0)
                {
                    if (nextAnswer100)
                    {
                        nextAnswer100 = false;
                        retList.Add(mustList[0]);
                        answerPhrase = mustList[0].Phrase;
                        // The answer is removed from the copy so the fill loop below cannot add it
                        // twice.
                        sourceListReturn.Remove(mustList[0]);
                    }
                    else
                    {
                        // Integer Random.Range(0, 3) returns 0, 1 or 2, so the same-set phrase
                        // becomes the answer two times in three and a common phrase otherwise.
                        if (UnityEngine.Random.RandomRange(0,3) <= 1)
                        {
                            retList.Add(mustList[0]);
                            answerPhrase = mustList[0].Phrase;
                            sourceListReturn.Remove(mustList[0]);
                        }
                        else
                        {
                            retList.Add(commonList[0]);
                            answerPhrase = commonList[0].Phrase;
                            sourceListReturn.Remove(commonList[0]);
                        }
                    }
                }

                sourceList = sourceListReturn;

                sourceList.Shuffle();
                int currentId = 0;
                // Fills the remaining places in shuffled order. The final shuffle makes the
                // answer's slot random.
                while (retList.Count < 4)
                {
                    retList.Add(sourceList[currentId]);
                    currentId++;
                }

                retList.Shuffle();
                return retList;
            }
        }

        void UpdateTime()
        {
            // Both values are shown truncated to whole seconds.
            SceneHeader.SetTime((int)timeLeft, (int)timeLeftMax);
        }

        /// <summary>
        /// Result of CheckPhrases. sort means positions strictly increased, yakuId is the last set
        /// Id started, yakuCount and shakuCount count set and common phrases since that set began,
        /// and noPhraseAfterSuccess means nothing followed the completing phrase.
        /// </summary>
        public class checkedPhrases
        {
            public bool success = false;

            public bool sort = false;

            public int yakuId = -1;

            public int yakuCount = 0;

            public List<int> posList = new List<int>();

            public int shakuCount = 0;

            public string successPhrases = "";

            public string successPhrasesFull = "";

            public bool noPhraseAfterSuccess = false;

            /// <summary>
            /// Formats every field except posList and noPhraseAfterSuccess into one line.
            /// </summary>
            public string OutputString()
            {
                return string.Format("揃った:{0}, 順番通り:{1}, 役ID:{2}, 役数:{3}, 尺数:{4}, フレーズ:{5}, フレーズ(全て):{6}", success, sort, yakuId, yakuCount, shakuCount, successPhrases, successPhrasesFull);
            }
        }

        /// <summary>
        /// False until the first GetPhrases call, which forces the opener-only offer.
        /// </summary>
        private bool firstPhrase = false;

        /// <summary>
        /// Phrases spoken since the last commit, in order. SpeakPhrase clears it on a completed set
        /// or an abandoned theme.
        /// </summary>
        public List<DataManager.SinglePhrase> currentTerm = new List<DataManager.SinglePhrase>();

        /// <summary>
        /// Latch for the scene-leaving methods, so only the first request plays the sound and
        /// fades; it is never reset, since the scene is left.
        /// </summary>
        private bool _buttonPressed = false;

        /// <summary>
        /// Set by SpecialScene and cleared when a new lap begins. While true it stops the stage
        /// characters' beat and keeps SpecialScene from running again.
        /// </summary>
        private bool _inSpecial = false;
        /// <summary>
        /// Progress step 0 to 11 checked by SetScore. 12 matches no case and stops further staging.
        /// </summary>
        private int _stageGrade = 0;

        public UnityEngine.UI.Image ThemeBg;

        public Text Text_ThemeLabel;

        /// <summary>
        /// True during white-flash transitions: the clock, beat visuals, speaking and phase changes
        /// pause, and the buttons are told through SetInToSpecial.
        /// </summary>
        public bool _inToSpecial = false;


        int renzokuThemeCount = 0;

        /// <summary>
        /// Text of the phrase flagged as the answer. Empty means GetPhrases did not choose one.
        /// </summary>
        string answerPhrase = "";

        /// <summary>
        /// Reloads GameScene with the same StageName.
        /// </summary>
        public void Retry()
        {
            if (_buttonPressed)
            {
                return;
            }
            _buttonPressed = true;
            SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_SELECT);
            FadeManager.FadeOut("GameScene");
        }

        /// <summary>
        /// Lap counter for stages that loop. It chooses which row of clear thresholds SetScore
        /// uses.
        /// </summary>
        private int _repeat = 0;

        /// <summary>
        /// Stage1 and Stage2 advance StageName and reload GameScene, and Stage3 goes to
        /// ResultScene.
        /// </summary>
        public void GotoNextStage()
        {
            if (_buttonPressed)
            {
                return;
            }
            _buttonPressed = true;
            SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_SELECT);
            if (GameManager.instance.StageName == "Stage1")
            {
                GameManager.instance.StageName = "Stage2";
                FadeManager.FadeOut("GameScene");
            }
            else if (GameManager.instance.StageName == "Stage2")
            {
                GameManager.instance.StageName = "Stage3";
                FadeManager.FadeOut("GameScene");
            }
            else if (GameManager.instance.StageName == "Stage3")
            {
                FadeManager.FadeOut("ResultScene");
            }
        }

        public void GotoTitleScene()
        {
            if (_buttonPressed)
            {
                return;
            }
            _buttonPressed = true;
            SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_SELECT);
            SoundManager.instance.StopBgm();
            FadeManager.FadeOut("TitleScene");
        }

        public void GotoSelectScene()
        {
            if (_buttonPressed)
            {
                return;
            }
            _buttonPressed = true;
            SoundManager.instance.PlaySe(SoundManager.instance.PHRASE_SELECT);
            FadeManager.FadeOut("SelectScene");
        }

        /// <summary>
        /// Every pool change goes through here so the header stays in step.
        /// </summary>
        void SetScorePool(int newValue)
        {
            ScorePool = newValue;
            SceneHeader.SetScorePool(newValue);
        }

        /// <summary>
        /// Unlocks staging as Score passes fractions of the clear thresholds for the current lap.
        /// Grades 0 to 3 run from minScore up to clearSpecial, 4 to 7 from clearSpecial to
        /// clearFinal, and 8 to 11 from clearFinal to clearEnd. At most one grade advances per
        /// call, so a big jump unlocks the later steps on later calls.
        /// </summary>
        void SetScore(int newValue)
        {
            Score = newValue;
            SceneHeader.SetScore(newValue);

            // A later lap starts counting from the previous lap's end threshold, so its steps
            // cover only the new range.
            int minScore = 0;
            if (_repeat > 0)
            {
                minScore = DataManager.instance.GetClearScore(_repeat - 1, 2);
            }

            int clearSpecial = DataManager.instance.GetClearScore(_repeat, 0);
            int clearFinal = DataManager.instance.GetClearScore(_repeat, 1);
            int clearEnd = DataManager.instance.GetClearScore(_repeat, 2);

            switch (_stageGrade)
            {
                case 0:
                    // Example: minScore 0 and clearSpecial 1000 put the steps at 200, 400, 700
                    // and 1000.
                    if ((clearSpecial - minScore) * (1.0 / 5.0) + minScore <= Score) // 1/5
                    {
                        _stageGrade += 1;
                        CharaNakaoka.ShowRight();
                    }
                    break;
                case 1:
                    if ((clearSpecial - minScore) * (2.0 / 5.0) + minScore <= Score) // 2/5
                    {
                        _stageGrade += 1;
                        CharaMiche.ShowLeft();
                    }
                    break;
                case 2:
                    if ((clearSpecial - minScore) * (7.0 / 10.0) + minScore <= Score) // 7/10
                    {
                        _stageGrade += 1;
                        CharaAudience.ShowBottom();
                    }
                    break;
                case 3:
                    if (clearSpecial <= Score) // クリア
                    {
                        _stageGrade += 1;
                        SpecialScene();
                    }
                    break;

                // Same fractions over the second range. With clearSpecial 1000 and clearFinal 2000
                // the steps fall at 1200, 1400, 1700 and 2000.
                case 4:
                    if ((clearFinal - clearSpecial) * (1.0 / 5.0) + clearSpecial <= Score) // 1/5
                    {
                        _stageGrade += 1;
                        CharaSpecial.SetImage("Images/Chara/chara_special2");
                    }
                    break;
                case 5:
                    if ((clearFinal - clearSpecial) * (2.0 / 5.0) + clearSpecial <= Score) // 2/5
                    {
                        _stageGrade += 1;
                        CharaSpecial.SetImage("Images/Chara/chara_special3");
                    }
                    break;
                case 6:
                    if ((clearFinal - clearSpecial) * (7.0 / 10.0) + clearSpecial <= Score) // 7/10
                    {
                        _stageGrade += 1;
                        CharaAudience.ShowBottom();
                    }
                    break;
                case 7:
                    if (clearFinal <= Score) // クリア
                    {
                        _stageGrade += 1;
                        FinalScene();
                    }
                    break;
                case 8:
                    if ((clearEnd - clearFinal) * (1.0 / 5.0) + clearFinal <= Score) // 1/5
                    {
                        _stageGrade += 1;
                        BgFinalAnim.Play("BgFinal1", 0, 0);
                        CharaFinal.SetImage("Images/Chara/chara_final_2");
                    }
                    break;
                case 9:
                    if ((clearEnd - clearFinal) * (2.0 / 5.0) + clearFinal <= Score) // 2/5
                    {
                        _stageGrade += 1;
                        BgFinalAnim.Play("BgFinal2", 0, 0);
                        CharaFinal.SetImage("Images/Chara/chara_final_3");
                    }
                    break;
                case 10:
                    if ((clearEnd - clearFinal) * (7.0 / 10.0) + clearFinal <= Score) // 7/10
                    {
                        _stageGrade += 1;
                        BgFinalAnim.Play("BgFinal3", 0, 0);
                        CharaAudience.ShowBottom();
                    }
                    break;
                case 11:
                    if (clearEnd <= Score) // クリア
                    {
                        // 1週目終わり 2週目へ
                        if (GameManager.instance.StageName == "Stage1" || GameManager.instance.StageName == "Stage2")
                        {
                            // Stage1 and Stage2 loop. The next lap uses new thresholds, and the
                            // grade restarts at 0.
                            _repeat++;
                            _stageGrade = 0;
                            CharaAudience.HideBottom();
                            _inToSpecial = true;
                            SpecialWhite.Play("Show", 0, 0);
                            ButtonAreaAnim.Play("Hide", 0, 0);

                            TimerObj.HideTimer();
                            for (int i = 0; i < currentPhraseButtons.Count; i++)
                            {
                                currentPhraseButtons[i].SetInToSpecial(true);
                            }
                            // After 1.5 s of flash the special and final scenery is hidden, the
                            // normal characters return (two of them hidden), and the stage
                            // background is re-enabled; the beat is reset and the music stopped.
                            // Input resumes 1.5 s after that.
                            StartCoroutine(CommonUtils.DelayMethod(1.5f, () =>
                            {
                                SpecialWhite.Play("Hide", 0, 0);
                                _inSpecial = false;
                                Beat.HideBeatSound(false);
                                Beat.Reset();
                                SoundManager.instance.StopBgm();
                                CharaSpecial.gameObject.SetActive(false);
                                BackgroundSpecial.SetActive(false);
                                BackgroundFinal.SetActive(false);
                                Chara.gameObject.SetActive(true);
                                CharaNakaoka.gameObject.SetActive(true);
                                CharaMiche.gameObject.SetActive(true);
                                CharaNakaoka.Hide();
                                CharaMiche.Hide();

                                if (GameManager.instance.StageName == "Stage1")
                                {
                                    Bg_Stage1.SetActive(true);
                                    BackgroundAnimator = Bg_Stage1.GetComponent<Animator>();
                                }else if(GameManager.instance.StageName == "Stage2")
                                {
                                    Bg_Stage2.SetActive(true);
                                    BackgroundAnimator = Bg_Stage2.GetComponent<Animator>();
                                }
                                StartCoroutine(CommonUtils.DelayMethod(1.5f, () =>
                                {
                                    ButtonAreaAnim.Play("Show", 0, 0);
                                    _inToSpecial = false;
                                    for (int i = 0; i < currentPhraseButtons.Count; i++)
                                    {
                                        currentPhraseButtons[i].SetInToSpecial(false);
                                    }
                                }));
                            }));
                        }
                        else
                        {
                            // ゲーム終了
                            _stageGrade = 12;
                            // Grade 12 matches no case, so staging stops while TheEnd plays out.
                            TheEnd();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// maxCombo keeps the highest value reached. The clap track plays from combo 2.
        /// </summary>
        void SetCombo(int newValue)
        {
            Combo = newValue;
            if (maxCombo <= Combo)
            {
                maxCombo = Combo;
            }
            SceneHeader.SetCombo(newValue);

            Beat.SetActiveClap(Combo >= 2);
        }

        /// <summary>
        /// Walks the sequence and reports the first set that becomes complete. A non-common phrase
        /// with a new Id restarts the set count, dropping the common phrases and text gathered so
        /// far. With lastCheck, a completion found before the last two elements is discarded and
        /// counting starts over.
        /// </summary>
        private checkedPhrases CheckPhrases(List<DataManager.SinglePhrase> source, bool lastCheck = false)
        {
            int lastYaku = -1; // 役ID
            int yakuCount = 0;
            int shakuCount = 0;
            List<int> posList = new List<int>();
            bool success = false; //成功したか
            bool sort = false; //順番通りだったか
            bool noPhraseAfterSuccess = false;
            int no = 0;
            List<string> pList = new List<string>();
            foreach (var term in source)
            {
                if (!success)
                {
                    if (term.Common == true)
                    {
                        shakuCount++;
                        pList.Add(term.Phrase);
                    }
                    else
                    {
                        // Example with a two-phrase set A: [c1, A1, c2, A2]. c1 is dropped when A1
                        // starts the set, c2 counts as shaku 1, and A2 completes it with text "A1
                        // c2 A2" and positions 1, 2 in order.
                        if (lastYaku != term.Id)
                        {
                            lastYaku = term.Id;
                            shakuCount = 0;
                            yakuCount = 0;
                            pList.Clear();
                        }
                        yakuCount++;
                        pList.Add(term.Phrase);
                        posList.Add(term.Pos);
                        // Complete once the count reaches the set's phrase count for this stage.
                        if (DataManager.instance.GetPhraseCount(GameManager.instance.StageName, lastYaku) <= yakuCount)
                        {
                            success = true;
                            noPhraseAfterSuccess = true;
                            int _last_num = 0;
                            sort = true;
                            // Order requires strictly rising positions above 0: 1, 2, 3 passes,
                            // while 2, 1, 3 or a repeated position fails.
                            foreach (var single_num in posList)
                            {
                                if (single_num > _last_num)
                                {
                                    _last_num = single_num;
                                }
                                else
                                {
                                    sort = false;
                                    break;
                                }
                            }
                            if (lastCheck && no + 1 < source.Count - 1)
                            {
                                success = false;
                                noPhraseAfterSuccess = false;
                                sort = false;
                                lastYaku = -1;
                                yakuCount = 0;
                                shakuCount = 0;
                                posList.Clear();
                                pList.Clear();
                            }
                        }
                    }
                }
                else
                {
                    // Any element after a completion marks the set as not ending the sequence.
                    noPhraseAfterSuccess = false;
                }
                no++;
            }
            return new checkedPhrases()
            {
                success = success,
                sort = sort,
                yakuId = lastYaku,
                yakuCount = yakuCount,
                posList = posList,
                shakuCount = shakuCount,
                successPhrases = String.Join(" ", DataManager.instance.GetPhraseString(GameManager.instance.StageName, lastYaku)),
                successPhrasesFull = String.Join(" ", pList),
                noPhraseAfterSuccess = noPhraseAfterSuccess,
            };
        }

        /// <summary>
        /// Sets the theme background colour and every Outline on the theme text and label to the
        /// theme's pair.
        /// </summary>
        void SetThemeColor(string theme)
        {
            themeColor tc = GetThemeColor(theme);
            ThemeBg.color = tc.bgColor;
            foreach (Outline o in ThemeText.GetComponents<Outline>())
            {
                o.effectColor = tc.mainColor;
            }
            foreach (Outline o in Text_ThemeLabel.GetComponents<Outline>())
            {
                o.effectColor = tc.mainColor;
            }
        }

        /// <summary>
        /// Simulates the open term, everything queued and the candidate. It is true only when the
        /// candidate itself would complete a set with nothing after it.
        /// </summary>
        bool IsTermEnd(DataManager.SinglePhrase phrase)
        {
            List<DataManager.SinglePhrase> checkPhrases = new List<DataManager.SinglePhrase>();

            foreach (var term in this.currentTerm)
            {
                checkPhrases.Add(term);
            }
            foreach (var term in SaidArea.GetSelectedPhrases())
            {
                checkPhrases.Add(term);
            }
            checkPhrases.Add(phrase);

            checkedPhrases checked2 = CheckPhrases(checkPhrases, true);
            return checked2.noPhraseAfterSuccess;
        }

        void SpecialScene()
        {
            // Runs once per lap. Beat sound is muted and the music starts at 0.3 volume, the
            // screen flashes white and input freezes. After 1.5 s the special background and
            // character appear, and input resumes 4 s later, so play is frozen for 5.5 s.
            if (!_inSpecial)
            {
                _inSpecial = true;
                CharaAudience.HideBottom();
                Beat.HideBeatSound(true);
                SoundManager.instance.PlayBgm(SoundManager.instance.BGM_STAGE1).volume = 0.3f;
                _inToSpecial = true;
                SpecialWhite.Play("Show", 0, 0);
                ButtonAreaAnim.Play("Hide", 0, 0);

                TimerObj.HideTimer();
                for (int i = 0; i < currentPhraseButtons.Count; i++)
                {
                    currentPhraseButtons[i].SetInToSpecial(true);
                }

                StartCoroutine(CommonUtils.DelayMethod(1.5f, () =>
                {
                    SpecialWhite.Play("Hide", 0, 0);
                    Chara.gameObject.SetActive(false);
                    CharaNakaoka.gameObject.SetActive(false);
                    CharaMiche.gameObject.SetActive(false);
                    Bg_Stage1.SetActive(false);
                    Bg_Stage2.SetActive(false);
                    Bg_Stage3.SetActive(false);
                    BackgroundSpecial.SetActive(true);
                    BackgroundAnimator = BackgroundSpecial.GetComponent<Animator>();
                    CharaSpecial.gameObject.SetActive(true);
                    CharaSpecial.SetImage("Images/Chara/chara_special1");
                    CharaSpecial.ShowRightLong();
                    StartCoroutine(CommonUtils.DelayMethod(4, () =>
                    {
                        ButtonAreaAnim.Play("Show", 0, 0);
                        _inToSpecial = false;
                        for (int i = 0; i < currentPhraseButtons.Count; i++)
                        {
                            currentPhraseButtons[i].SetInToSpecial(false);
                        }
                    }));
                }));
            }
        }

        /// <summary>
        /// Same flash-and-freeze pattern, swapping special scenery for the final one. Only grade 7
        /// calls it, and the grade has already advanced, so it runs once per lap.
        /// </summary>
        void FinalScene()
        {
            CharaAudience.HideBottom();
            Beat.HideBeatSound(true);
            SoundManager.instance.PlayBgm(SoundManager.instance.BGM_STAGE3).volume = 0.3f;
            _inToSpecial = true;
            SpecialWhite.Play("Show", 0, 0);
            ButtonAreaAnim.Play("Hide", 0, 0);

            TimerObj.HideTimer();
            for (int i = 0; i < currentPhraseButtons.Count; i++)
            {
                currentPhraseButtons[i].SetInToSpecial(true);
            }
            CharaSpecial.HideRightLong();
            StartCoroutine(CommonUtils.DelayMethod(1.5f, () =>
            {
                SpecialWhite.Play("Hide", 0, 0);
                BackgroundSpecial.SetActive(false);
                BackgroundFinal.SetActive(true);
                BgFinalAnim.Play("Default", 0, 0);
                BackgroundAnimator = BackgroundFinal.GetComponent<Animator>();
                CharaFinal.gameObject.SetActive(true);
                CharaFinal.SetImage("Images/Chara/chara_final_1");
                CharaFinal.ShowRightLong();
                StartCoroutine(CommonUtils.DelayMethod(4, () =>
                {
                    ButtonAreaAnim.Play("Show", 0, 0);
                    _inToSpecial = false;
                    for (int i = 0; i < currentPhraseButtons.Count; i++)
                    {
                        currentPhraseButtons[i].SetInToSpecial(false);
                    }
                }));
            }));
        }

        /// <summary>
        /// Ends the run: the music stops and the clock stays frozen because _inToSpecial is never
        /// cleared. The end background shows after 1.5 s, a sound plays 4 s later, and results
        /// appear 6 s after the background.
        /// </summary>
        void TheEnd()
        {
            CharaAudience.HideBottom();
            Beat.HideBeatSound(true);
            SoundManager.instance.StopBgm();
            _inToSpecial = true;
            SpecialWhite.Play("Show", 0, 0);
            ButtonAreaAnim.Play("Hide", 0, 0);

            TimerObj.HideTimer();
            for (int i = 0; i < currentPhraseButtons.Count; i++)
            {
                currentPhraseButtons[i].SetInToSpecial(true);
            }
            CharaSpecial.HideRightLong();

            StartCoroutine(CommonUtils.DelayMethod(1.5f, () =>
            {
                BackgroundFinal.SetActive(false);
                BackgroundTheEnd.SetActive(true);
                SpecialWhite.Play("Hide", 0, 0);
                BgTheEndAnim.Play("Show", 0, 0);

                StartCoroutine(CommonUtils.DelayMethod(4, () =>
                {
                    SoundManager.instance.PlaySe(SoundManager.instance.BOMB).volume = 0.3f;
                }));

                StartCoroutine(CommonUtils.DelayMethod(6, () =>
                {
                    SetGamePhase(GamePhase.GameFinished);
                }));
            }));
        }

    }
}
