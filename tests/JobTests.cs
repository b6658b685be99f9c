/*
 * Plays the game end to end, one test per job. Each test calls Boot, optionally on another stage
 * or with one master-data value changed, and then advances play by seconds, by single frames or
 * until a condition holds. It presses pad buttons or commands by name and checks scene objects,
 * animator state names, private fields read by name and the text returned by Shown. The helpers
 * and Scene come from the Play base class, while the managers are static singletons read only
 * after Boot.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Syrilia.PelteVio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>One short test for each job the game offers.</summary>
    public class JobTests : Play
    {
        [Fact]
        public void MasterDataIsLoadedFromResourcesAndAnswered()
        {
            Boot();
            var data = DataManager.instance;
            Assert.Equal(14, data.GetPhrases("Stage1").Length);
            // The intro row ends in an empty string where the phrase row ends in null, so the two
            // getters fill a blank cell differently.
            Assert.Equal(new[] { "どうもー", "ふたりで", "しゃべります", "" }, data.GetIntroPhrase("Stage1", 1));
            Assert.False(data.IsIntroPhraseExist("Stage2", 2));
            Assert.Equal(4, data.GetPhraseCount("Stage1", 2));
            Assert.Equal(new[] { "今日は", "いい天気", "ですね", null }, data.GetPhraseString("Stage1", 1));
            Assert.Equal(200000, data.GetClearScore(0, 1));
            Assert.Equal(60, Params.TimeLimit);
        }

        [Fact]
        public void StartingAStageOpensGameSceneForIt()
        {
            Boot("Stage2");
            // Stage2 is used so each stage-specific object can be checked both ways, its Stage2
            // form active and its Stage1 form hidden.
            Run(2.2f);
            var scene = Scene;
            Assert.Equal("GameScene", SceneManager.GetActiveScene().name);
            Assert.True(scene.Bg_Stage2.activeSelf);
            Assert.False(scene.Bg_Stage1.activeSelf);
            Assert.Equal(new[] { "映画", "旅行", "仕事", "運動" }, scene.ThemeColors.Select(c => c.theme));
            Assert.True(scene.Beat.isActiveBeat());
            Assert.True(scene._startCutin.TitleStage2.activeSelf);
            Assert.False(scene._startCutin.TitleStage1.activeSelf);
            Assert.True(scene.Chara.Stage2Chara[0].activeSelf);
            Assert.False(scene.Chara.Stage1Chara[0].activeSelf);
            Assert.Equal("Loop", scene.ScEffect.ShuchuAnim.CurrentState);
            string shown = Shown();
            Assert.Contains("scratch_2", shown);
            Assert.Contains("people-stadium-cheer2", shown);
        }

        [Fact]
        public void IntroLinesAreQueuedThenSpokenOnePerBar()
        {
            Boot();
            Run(6.2f);
            // Before the first bar speaks, every intro line waits in the said list in order, and
            // the empty fourth cell of intro row 1 is not among them.
            Assert.Contains("said: どうもー / ふたりで / しゃべります / よろしく / お願いします", Shown());
            // 0.6 seconds later the first line has left the list for a balloon and started its
            // voice clip Stage1_intro_0.
            Run(0.6f);
            string first = Shown();
            Assert.Contains("said: ふたりで / しゃべります / よろしく / お願いします", first);
            Assert.Contains("balloon: どうもー", first);
            Assert.Contains("Stage1_intro_0", first);
            WaitForDeal();
            string rest = Shown();
            // Carriage returns are removed so the check holds whatever line ending the text uses;
            // the balloons must follow one another in this order.
            Assert.Contains("balloon: ふたりで\nballoon: しゃべります\nballoon: よろしく\nballoon: お願いします", rest.Replace("\r", ""));
            Assert.Equal(0, Scene.SaidArea.GetSaidCount());
        }

        [Fact]
        public void FourOpeningsAreDealtIntoTheSlotsThenTheSetContinues()
        {
            Boot();
            WaitForDeal();
            var scene = Scene;
            // Sorting the slot names requires exactly one offer on each of the four pad slots,
            // whatever order Offered returns.
            Assert.Equal(new[] { "A", "B", "X", "Y" }, Offered().Select(Screen.Slot).OrderBy(s => s));
            foreach (var b in Offered())
            {
                var phrase = PhraseOf(b);
                Assert.False(phrase.Common);
                Assert.Equal(1, phrase.Pos);
                Assert.Equal(phrase.Theme, b.ThemeText.text);
                Assert.Equal(scene.ThemeColors.First(c => c.theme == phrase.Theme).mainColor, b.ThemeObj.GetComponent<Image>().color);
                Assert.True(Settled(b));
                Assert.False(b.ButtonPink.gameObject.activeSelf);
            }
            // A two-line set is opened, so one line of it remains for the next deal.
            var opening = Pick(b => DataManager.instance.GetPhraseCount("Stage1", PhraseOf(b).Id) == 2);
            WaitForDeal();
            // At least one offer of the next deal must be able to follow: a common phrase or a
            // phrase of the opened set.
            Assert.Contains(Offered(), b => PhraseOf(b).Common || PhraseOf(b).Id == opening.Id);
            foreach (var b in Offered())
            {
                // Pink marks exactly the offers that continue the open set; a common phrase stays
                // plain even when its Id matches.
                Assert.Equal(PhraseOf(b).Id == opening.Id && !PhraseOf(b).Common, b.ButtonPink.gameObject.activeSelf);
            }
        }

        [Fact]
        public void APadButtonPicksItsPhraseAndAFreshFourIsDealt()
        {
            Boot();
            WaitForDeal();
            var chosen = Offered().First(b => Screen.Slot(b) == "Y");
            var others = Offered().Where(b => b != chosen).ToList();
            var phrase = PhraseOf(chosen);
            Assert.Equal("Loop", chosen.FloatAnimCom.VerticalAnimator.CurrentState);
            Screen.Play("Y");
            Assert.Equal("Stop", chosen.FloatAnimCom.VerticalAnimator.CurrentState);
            Assert.All(others, b => Assert.Equal("Hide", b.ButtonAnimator.CurrentState));
            Assert.Equal("Selected", chosen.ButtonAnimator.CurrentState);
            Assert.Equal(phrase.Theme, Scene.ThemeText.text);
            Assert.Equal(phrase.Theme, Scene.ThemeText2.text);
            // Single also fails if the said area held any tag before this pick or got more than
            // one from it.
            var tag = Scene.SaidArea.SaidArea.transform.Cast<Transform>().Single().GetComponent<SaidPhrase>();
            Assert.Equal(Scene.ThemeColors.First(c => c.theme == phrase.Theme).mainColor, tag.GetComponent<Image>().color);
            Assert.Equal(phrase.Phrase, tag.Text_Message.text);
            Run(1);
            Assert.Equal(4, Offered().Count);
            Assert.DoesNotContain(chosen, Offered());
        }

        [Fact]
        public void TheOldestPickIsSpokenOnTheBarAndAFinishedSetScores()
        {
            Boot();
            var opening = PickGood();
            WaitForDeal();
            // After PickGood and one deal the combo counts one and the pool holds exactly one
            // SpeakScoreYaku.
            Assert.Equal(1, Field<int>(Scene, "Combo"));
            Assert.Equal(Params.SpeakScoreYaku, Field<int>(Scene, "ScorePool"));
            Assert.Contains("balloon: " + opening.Phrase, Shown());
            string shown = PlayUntil(s => s.Contains("judge:"));
            var positions = Picks.Where(p => !p.Common && p.Id == opening.Id).Select(p => p.Pos).ToList();
            // Perfect is expected when the set's lines were picked in rising Pos order, such as 1,
            // 2, 3; an order like 2, 1, 3 must judge Great.
            bool inOrder = positions.SequenceEqual(positions.OrderBy(p => p));
            Assert.Contains(inOrder ? "judge: Perfect" : "judge: Great", shown);
            int size = DataManager.instance.GetPhraseCount("Stage1", opening.Id);
            // The recovered seconds depend on set size: 2 expects Recover2, 3 expects Recover3,
            // any other size Recover4.
            Assert.Contains($"recover: +{(size == 2 ? Params.Recover2 : size == 3 ? Params.Recover3 : Params.Recover4)}秒", shown);
            Run(2);
            shown = Shown();
            // Every line of the set gets its voice; a set with Id 5 and three lines needs
            // Stage1_yaku_5_1 to Stage1_yaku_5_3.
            for (int pos = 1; pos <= size; pos++)
            {
                Assert.Contains($"Stage1_yaku_{opening.Id}_{pos}", shown);
            }
            Assert.True(Field<int>(Scene, "Score") > 0);
            Assert.Equal(Field<int>(Scene, "Score").ToString("000000"), Scene.SceneHeader.Text_Score.text);
        }

        [Fact]
        public void TheDrumLoopAndTheBeatsFollowTheBars()
        {
            Boot();
            Screen.Frame();
            var background = Scene.Bg_Stage1.GetComponent<Animator>();
            // Start is read before each frame, so on exit it holds the play count from before the
            // frame that began the first bass drum, whose clips are collected first.
            int start;
            do
            {
                Engine.StartedClips.Clear();
                start = background.PlayCount;
                Screen.Frame();
            } while (!Engine.StartedClips.Contains("note_bassdrum"));
            var notes = new List<string>();
            // Frames are collected until the play count first exceeds start by more than 16, and
            // that span must give 20 bass drums, 13 snares and no clap.
            while (background.PlayCount - start <= 16)
            {
                notes.AddRange(Engine.StartedClips);
                Engine.StartedClips.Clear();
                Screen.Frame();
            }
            Assert.Equal(20, notes.Count(n => n == "note_bassdrum"));
            Assert.Equal(13, notes.Count(n => n == "note_snare"));
            Assert.DoesNotContain("note_clap", notes);
            Assert.Equal("Idle", Scene.Chara.CharaAnimator.CurrentState);
            Assert.Equal("Beat", background.CurrentState);
        }

        [Fact]
        public void TheHeaderCountsTheScoreUpAndHidesComboAndPool()
        {
            Boot();
            PlayUntil(s => s.Contains("judge:"));
            var header = Scene.SceneHeader;
            Assert.Equal("Hide", header.Anim_Combo.CurrentState);
            var seen = new List<string>();
            // A hundred frames watch the score count up: every text stays six digits, more than
            // two distinct values show in-between numbers, and the last equals Score.
            for (int i = 0; i < 100; i++)
            {
                Screen.Frame();
                seen.Add(header.Text_Score.text);
            }
            Assert.All(seen, s => Assert.Equal(6, s.Length));
            Assert.True(seen.Distinct().Count() > 2);
            Assert.Equal(Field<int>(Scene, "Score").ToString("000000"), seen.Last());
            Assert.Equal("0", header.Text_Combo.text);
            Assert.Equal("Hide", header.Anim_ScorePool.CurrentState);
            Assert.Equal("0", header.Text_ScorePool.text);
            // The cast applies to timeLeft before the division, so the bar shows whole seconds:
            // 45.7 left of 60 gives 45 / 60 = 0.75.
            Assert.Equal((int)Field<float>(Scene, "timeLeft") / (float)Params.TimeLimit, header.Image_Life.fillAmount, 0.02f);
        }

        [Fact]
        public void PassingTheClearScoresBringsInCharactersThenTheSpecialScene()
        {
            // The data's ScoreYaku is set to 50000 before play runs up to grades 3 and 4.
            Boot("Stage1", m => m["CommonParams"]["ScoreYaku"] = 50000);
            var scene = Scene;
            PlayUntil(s => Field<int>(Scene, "_stageGrade") == 3);
            Run(0.5f);
            Assert.True(Field<bool>(scene.CharaNakaoka, "Active"));
            Assert.True(Field<bool>(scene.CharaMiche, "Active"));
            Assert.True(Field<bool>(scene.CharaAudience, "Active"));
            string shown = PlayUntil(s => Field<int>(Scene, "_stageGrade") == 4);
            Run(3);
            // The stage music may start during play up to grade 4 or in the three seconds after,
            // so both texts are searched.
            Assert.Contains(SoundManager.instance.BGM_STAGE1, shown + Shown());
            Assert.True(scene.BackgroundSpecial.activeSelf);
            Assert.False(scene.Bg_Stage1.activeSelf);
            Assert.Equal("chara_special1", scene.CharaSpecial.TargetImage.sprite.name);
        }

        [Fact]
        public void RunningOutOfTimeEndsTheGameWithTheResults()
        {
            // A 20-second limit with 25 seconds run after the first judgment makes the time run
            // out before these checks.
            Boot("Stage1", m => m["CommonParams"]["TimeLimit"] = 20);
            var scene = Scene;
            var opening = PickGood();
            PlayUntil(s => s.Contains("judge:"));
            Run(25);
            Assert.False(scene.Beat.isActiveBeat());
            Assert.False(SoundManager.instance.IsBgmPlaying);
            Assert.Empty(Offered());
            Assert.True(scene.ResultPopup.IsAnimationEnded());
            var result = scene.ResultPopup;
            int score = Field<int>(scene, "Score");
            Assert.Equal(score.ToString("000000"), result.Text_Score.text);
            Assert.Equal(Field<int>(scene, "maxCombo").ToString(), result.Text_Combo.text);
            Assert.True(result.Rank.Rank_C.activeSelf);
            Assert.False(result.Rank.Rank_B.activeSelf);
            string shown = Shown();
            Assert.Contains(SoundManager.instance.RESULT_SHOW_RANK_C, shown);
            Assert.Contains("<size=42>段位</size> 見習い", shown);
            Assert.Equal(score, PlayerPrefs.GetInt("Score_Stage1", 0));
            // string.Join writes a null cell as empty, so 今日は, いい天気, ですね, null becomes "今日は いい天気
            // ですね " with a trailing space.
            Assert.Equal(string.Join(" ", DataManager.instance.GetPhraseString("Stage1", opening.Id)), result.Best1_Text.text);
            Assert.Equal(scene.ResultBestPhrase.score.ToString(), result.Best1_Score.text);
        }

        [Theory]
        [InlineData("A", "SelectScene", "Stage1")]
        [InlineData("Retry", "GameScene", "Stage1")]
        [InlineData("Next", "GameScene", "Stage2")]
        [InlineData("Escape", "TitleScene", "Stage1")]
        public void LeavingTheStageOpensTheNextScene(string command, string sceneName, string stage)
        {
            // A one-second limit ends the stage soon after the first deal, so three more seconds
            // reach the point where Play accepts these commands.
            Boot("Stage1", m => m["CommonParams"]["TimeLimit"] = 1);
            WaitForDeal();
            Run(3);
            var played = Scene;
            Assert.True(Screen.Play(command));
            Assert.Equal(sceneName, SceneManager.GetActiveScene().name);
            Assert.Equal(stage, GameManager.instance.StageName);
            // The old scene is compared with ==, not Assert.Null, so any equality operator its
            // type defines decides this.
            Assert.True(played == null);
            if (sceneName == "GameScene") Assert.NotNull(Scene);
            if (sceneName == "SelectScene")
            {
                Assert.Contains("tile Stage3: select_stage3 chara_Stage3", Shown());
            }
        }

        [Fact]
        public void SoundsArePlayedByNameOnTheirChannels()
        {
            // The SE volume is saved as a string before Boot and must be read at startup, while
            // the unsaved BGM volume stays 1.
            System.IO.File.WriteAllText(System.IO.Path.Combine(PlayerPrefs.Folder, "PlayerPrefs.json"), "{\"VolumeSE\":\"0.5\"}");
            Boot();
            var sound = SoundManager.instance;
            Assert.Equal(0.5f, sound.MasterSEVolume);
            Assert.Equal(1f, sound.MasterBGMVolume);
            Assert.NotNull(sound.PlaySe("levelup"));
            Assert.True(sound.IsSePlaying("levelup"));
            var bgm = sound.PlayBgm(sound.BGM_STAGE2);
            Assert.True(sound.IsBgmPlaying);
            Assert.NotNull(sound.PlayVoice("Stage1_intro_0"));
            Assert.True(sound.IsVoicePlaying("Stage1_intro_0"));
            Assert.Equal(0.5f, sound.GetVoiceLength("Stage1_intro_0"), 0.001f);
            sound.Volume.se = 0.5f;
            sound.Volume.mute = true;
            bgm.fadeSpeed = 2;
            bgm.FadeOut();
            Run(0.6f);
            var sources = sound.GetComponents<AudioSource>();
            // After 0.6 seconds every source is muted, the first at 0 and the second at 0.25, the
            // saved 0.5 times the new Volume.se 0.5.
            Assert.All(sources, s => Assert.True(s.mute));
            Assert.Equal(0, sources[0].volume);
            Assert.Equal(0.25f, sources[1].volume);
            Assert.False(sound.IsSePlaying("levelup"));
            sound.StopBgm();
            Assert.False(sound.IsBgmPlaying);
        }

        [Fact]
        public void ControlsRunTheirTimersAnimationsAndCallbacks()
        {
            Boot();
            Screen.Frame();
            var scene = Scene;
            bool ended = false;
            scene.TimerObj.StartTimer(0.5f, () => ended = true);
            // With 0.2 of the 0.5 seconds left the label reads 0, showing whole seconds rounded
            // down, and the callback has not run yet.
            Run(0.3f);
            Assert.Equal("0", scene.TimerObj.TimerLeft.text);
            Assert.False(ended);
            Run(0.3f);
            Assert.True(ended);
            Assert.Equal("Hide", scene.TimerObj.Anim.CurrentState);
            scene.TimerObj.SetTimer(3, 0.75f);
            Assert.Equal("Show", scene.TimerObj.Anim.CurrentState);
            Assert.Equal(0.75f, scene.TimerObj.Progress.fillAmount);

            Run(3);
            scene.ScEffect.PlayShuchu(1);
            Assert.Equal("Loop", scene.ScEffect.ShuchuAnim.CurrentState);
            Run(1.1f);
            Assert.Equal("Default", scene.ScEffect.ShuchuAnim.CurrentState);

            var retry = UnityEngine.Object.FindObjectsOfType<BaseButton>().First(b => b.name == "Retry");
            // The CanvasGroup is added first because SetInteractable(false) is expected to dim
            // this group to half alpha and turn navigation off.
            var group = retry.gameObject.AddComponent<CanvasGroup>();
            retry.SetInteractable(false);
            Assert.Equal(0.5f, group.alpha);
            Assert.Equal(Navigation.Mode.None, retry.navigation.mode);
            int clicks = 0;
            retry.SetClickCallback(() => clicks++);
            retry.OnPointerDown(new PointerEventData());
            Assert.Equal("OnFocus", retry.GetComponent<Animator>().CurrentState);
            // While not interactable, pressing still plays OnFocus but releasing gives no click;
            // once enabled, one release calls the callback once and plays OnFocusOut.
            retry.OnPointerUp(new PointerEventData());
            Assert.Equal(0, clicks);
            retry.SetInteractable(true);
            retry.OnPointerUp(new PointerEventData());
            Assert.Equal(1, clicks);
            Assert.Equal("OnFocusOut", retry.GetComponent<Animator>().CurrentState);
        }
    }
}
