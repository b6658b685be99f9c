/*
 * Runs the end-of-stage result popup. Show sets the score-dependent character and background
 * objects, stores a new best score, plays the Show animation and fills the rank badge and title
 * text. Once AnimationEnd reports that ResultPopup_Show has finished, Update counts the displayed
 * score up to its target, then the combo. It then plays a rank sound and the ShowDesc animation,
 * and callers can wait for this through IsAnimationEnded. SetBest fills the best-phrase row,
 * replacing trailing words with an ellipsis so the long version fits its text box.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syrilia.PelteVio
{
    public class Result : MonoBehaviour
    {
        public Animator ResultAnim;
        public RankBadge Rank;
        public Text Text_Score;
        public Text Text_Score_Outline;
        public Text Text_Combo;
        public Text Text_Combo_Outline;
        public Text Text_Best;
        public Text Text_BestScore;
        public Text Text_Next;

        public Text Text_Dan;

        public GameObject Nakaoka;
        public GameObject Miche;

        public GameObject SpecialChara;
        public GameObject SpecialBg;
        public GameObject FinalChara;
        public GameObject FinalBg;

        public GameObject TheEnd;

        public BaseChara Chara;

        /// <summary>
        /// Six-digit zero-padded score format, so 1234 shows as 001234.
        /// </summary>
        private const string ScoreDigit = "000000";

        /// <summary>
        /// currentScore and currentCombo are the targets given to Show; displayScore and
        /// displayCombo are the values shown while counting up.
        /// </summary>
        private int currentScore;

        private int currentCombo;

        private int displayScore;

        private int displayCombo;

        /// <summary>
        /// scoreAnimEnded and comboAnimEnded are set when each counter reaches its target, or in
        /// Show when that target is zero. countAnimStarted is set by AnimationEnd, and
        /// countAnimEnded is set once both counters are done.
        /// </summary>
        private bool scoreAnimEnded;

        private bool comboAnimEnded;

        private bool countAnimStarted;

        private bool countAnimEnded;

        private bool animEnd;

        void Start()
        {
            Text_Score.text = 0.ToString(ScoreDigit);
            Text_Combo.text = "0";
            Text_Score_Outline.text = Text_Score.text;
            Text_Combo_Outline.text = Text_Combo.text;
            currentScore = 0;
            currentCombo = 0;
            displayScore = 0;
            displayCombo = 0;

            // Stage3 gets a different label on its next button.
            if (GameManager.instance.StageName == "Stage3") {
                Text_Next.text = "最終結果";
            }

            Best1_Text.text = "なし";
            Best1_TextFull.text = "";
            Best1_Score.text = "";
        }

        void Update()
        {
            if (!countAnimStarted)
            {
                return;
            }

            if (countAnimEnded)
            {
                return;
            }

            if (displayScore < currentScore)
            {
                if (!SoundManager.instance.IsSePlaying(SoundManager.instance.RESULT_COUNT_SCORE) && currentScore > 0)
                {
                    SoundManager.instance.PlaySe(SoundManager.instance.RESULT_COUNT_SCORE);
                }

                // Each frame adds a fifteenth of the remaining gap, rounded up, so the step is at
                // least 1 and never overshoots. A target of 3000 counted from 0 adds 200, then 187
                // (2800/15 rounded up), with the step shrinking until the last frames add 1 each.
                displayScore += (int)Mathf.Ceil((currentScore - displayScore) / 15f);
                if (displayScore == currentScore)
                {
                    scoreAnimEnded = true;
                }

                Text_Score.text = displayScore.ToString(ScoreDigit);
                Text_Score_Outline.text = Text_Score.text;
            }

            if (scoreAnimEnded)
            {
                // The combo sound is restarted whenever it is not playing after the score count is
                // done, until the combo count also finishes.
                if (!SoundManager.instance.IsSePlaying(SoundManager.instance.RESULT_COUNT_COMBO) && currentCombo > 0)
                {
                    SoundManager.instance.PlaySe(SoundManager.instance.RESULT_COUNT_COMBO);
                }

                if (displayCombo < currentCombo)
                {
                    // Same approach as the score but with a sixtieth of the gap; a combo of 120
                    // adds 2 on the first frame.
                    displayCombo += (int)Mathf.Ceil((currentCombo - displayCombo) / 60f);
                    if (displayCombo == currentCombo)
                    {
                        comboAnimEnded = true;
                    }

                    Text_Combo.text = displayCombo.ToString();
                    Text_Combo_Outline.text = Text_Combo.text;
                }
            }

            if (scoreAnimEnded && comboAnimEnded)
            {
                countAnimEnded = true;

                // The rank sound uses the same thresholds and order as RankBadge.Show.
                if (this._score >= DataManager.instance._CommonMaster.CommonParams.ScoreRankS) {
                    SoundManager.instance.PlaySe(SoundManager.instance.RESULT_SHOW_RANK_S);
                }
                else if (this._score >= DataManager.instance._CommonMaster.CommonParams.ScoreRankA) {
                    SoundManager.instance.PlaySe(SoundManager.instance.RESULT_SHOW_RANK_A);
                }
                else if (this._score >= DataManager.instance._CommonMaster.CommonParams.ScoreRankB) {
                    SoundManager.instance.PlaySe(SoundManager.instance.RESULT_SHOW_RANK_B);
                }
                else {
                    SoundManager.instance.PlaySe(SoundManager.instance.RESULT_SHOW_RANK_C);
                }

                ResultAnim.Play("ShowDesc", 0, 0);
            }
        }

        private int _score;

        public void Show(int score, int combo) {
            _score = score;

            SpecialChara.SetActive(false);
            SpecialBg.SetActive(false);
            FinalChara.SetActive(false);
            FinalBg.SetActive(false);

            TheEnd.SetActive(false);

            // Later checks override earlier ones. With GetClearScore(0, 0) at 10000, a score of
            // 2500 shows only the object enabled at 20%, and 5000 shows both it and the one
            // enabled at 40%. A score of 10000 or more hides both plus the base character and
            // shows the special pair, which the GetClearScore(0, 1) and (0, 2) checks replace in
            // turn.
            if (DataManager.instance.GetClearScore(0, 0) * 0.2 <= score) {
                Nakaoka.SetActive(true);
            }
            else {
                Nakaoka.SetActive(false);
            }

            if (DataManager.instance.GetClearScore(0, 0) * 0.4 <= score) {
                Miche.SetActive(true);
            }
            else {
                Miche.SetActive(false);
            }

            if (DataManager.instance.GetClearScore(0, 0) <= score) {
                Nakaoka.SetActive(false);
                Miche.SetActive(false);
                Chara.gameObject.SetActive(false);
                SpecialChara.SetActive(true);
                SpecialBg.SetActive(true);
            }

            if (DataManager.instance.GetClearScore(0, 1) <= score) {
                SpecialChara.SetActive(false);
                SpecialBg.SetActive(false);
                FinalChara.SetActive(true);
                FinalBg.SetActive(true);
            }

            if (DataManager.instance.GetClearScore(0, 2) <= score) {
                FinalChara.SetActive(false);
                FinalBg.SetActive(false);
                TheEnd.SetActive(true);
            }

            // The best score is kept per stage under the key Score_ plus the stage name and is
            // only overwritten by a higher score.
            int savedScore = PlayerPrefs.GetInt("Score_" + GameManager.instance.StageName, 0);
            if (savedScore < score) {
                PlayerPrefs.SetInt("Score_" + GameManager.instance.StageName, score);
            }

            // The result sound plays after two seconds at 0.6 volume, while the finish sound plays
            // at once.
            StartCoroutine(CommonUtils.DelayMethod(2f, () => {
                SoundManager.instance.PlaySe(SoundManager.instance.RESULT_SHOW).volume = 0.6f;
            }));

            SoundManager.instance.PlaySe(SoundManager.instance.GAME_FINISH);

            //スコアがゼロの場合はアニメ終了
            if(score == 0) {
                // Update only sets an ended flag inside the branch that counts up. Without these
                // lines a zero target would never finish its counter, and the sequence would
                // stall.
                scoreAnimEnded = true;
            }
            if(combo == 0) {
                comboAnimEnded = true;
            }

            ResultAnim.Play("Show", 0, 0);

            // Targets are set after the Show animation starts; counting waits for
            // countAnimStarted, so the order doesn't affect the count.
            currentScore = score;
            currentCombo = combo;

            Rank.Show(score);


            // ResultString is read as sorted by descending Score: the first entry at or below the
            // score wins, and the last entry is the fallback. With entries 5000, 3000 and 0, a
            // score of 4000 picks the 3000 message. At least one entry is required, since the
            // fallback indexes Length - 1.
            string text = DataManager.instance._CommonMaster.CommonParams.ResultString[DataManager.instance._CommonMaster.CommonParams.ResultString.Length - 1].Message;
            foreach (var r in DataManager.instance._CommonMaster.CommonParams.ResultString) {
                if (r.Score <= score) {
                    text = r.Message;
                    break;
                }
            }
            Text_Dan.text = "<size=42>段位</size> " + text + "";
        }

        /// <summary>アニメーション再生終了時に呼ばれる</summary>
        /// <param name="animationName">アニメーション名</param>
        public void AnimationEnd(string animationName)
        {
            if (animationName == "ResultPopup_Show")
            {
                // Starts the count-up in Update once the popup's Show clip reports its end.
                countAnimStarted = true;
            }

            if (animationName == "ShowDesc")
            {
                animEnd = true;
            }
        }

        /// <summary>カウントアニメが終了しているかを返す</summary>
        /// <returns>true:終了しているかどうか</returns>
        public bool IsAnimationEnded()
        {
            // Becomes true when both counters finish, at the moment the rank sound and ShowDesc
            // start, not when ShowDesc ends.
            return countAnimEnded;
        }

        public Text Best1_Text;
        public Text Best1_TextFull;
        public Text Best1_Score;
        public Text Best2_Text;
        public Text Best2_TextFull;
        public Text Best2_Score;
        public Text Best3_Text;
        public Text Best3_TextFull;
        public Text Best3_Score;

        public GameObject Best1;
        public GameObject Best2;
        public GameObject Best3;

        public void SetBest(string phrase, string phraseFull, int score) {
            // Only the first best row is filled here, and its score text stays empty for a score
            // of 0.
            Best1_Text.text = phrase;

            //一番下の行に曖昧さ回避を挿入する出力のため逆からループを回してチェック
            string[] arr = phraseFull.Split(' ');
            // Each pass measures the whole current text first. While it overflows, the word at i
            // becomes an ellipsis, working toward the front, and the loop stops at the first
            // measurement that fits. Words carrying a color tag are never replaced and don't stop
            // the loop.
            for (int i = arr.Length - 1; i >= 0; i--) {
                string p = arr[i];
                if (p.Contains("<color=")) continue;
                if (IsEllipsis(Best1_TextFull, string.Join(" ", arr))) {
                    arr[i] = "...";
                }
                else {
                    break;
                }
            }

            //重複削除
            List<string> list = new List<string>();
            // f records whether the previous word was an ellipsis, so A B ... ... collapses to A B
            // ... with a single ellipsis.
            bool f = false;
            foreach (string p in arr) {
                if (p == "..." && f == true) {
                    //何もせず無視
                }
                else {
                    list.Add(p);
                }
                if (p == "...") {
                    f = true;
                }
                else {
                    f = false;
                }
            }
            
            Best1_TextFull.text = string.Join(" ",list);

            if (score == 0) {
                Best1_Score.text = "";
            }
            else {
                Best1_Score.text = score.ToString();
            }
        }

        public bool IsEllipsis(Text textComponent, string value) {
            TextGenerator generator = new TextGenerator();
            RectTransform rectTransform = textComponent.GetComponent<RectTransform>();
            TextGenerationSettings settings = textComponent.GetGenerationSettings(rectTransform.rect.size);
            generator.Populate(value, settings);
            // Overflow is judged by laying the string out with the component's own settings at its
            // current rect size, then comparing the string length with the number of characters
            // that fit.
            int characterCountVisible = generator.characterCountVisible;
            if (value.Length > characterCountVisible) {
                return true;
            }
            return false;
        }

        public void SetTextWithEllipsis(Text textComponent, string value) {
            TextGenerator generator = new TextGenerator();
            RectTransform rectTransform = textComponent.GetComponent<RectTransform>();
            TextGenerationSettings settings = textComponent.GetGenerationSettings(rectTransform.rect.size);
            generator.Populate(value, settings);
            int characterCountVisible = generator.characterCountVisible;
            string updatedText = value;
            if (value.Length > characterCountVisible) {
                // Keeps three fewer characters than fit and appends the ellipsis, so the result
                // uses exactly the visible count. A visible count under three would make the
                // Substring length negative.
                updatedText = value.Substring(0, characterCountVisible - 3);
                updatedText += "...";
            }
            textComponent.text = updatedText;
        }
    }
}
