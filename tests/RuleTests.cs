/*
 * Checks the game's rules end to end. Each test boots a stage through the base class, often after
 * rewriting the common master JSON with OneSet or HighScores. It then drives picks with Say, Pick
 * or PlayUntil and asserts on the shown log, on private fields read by reflection, on PlayerPrefs
 * or on the sound manager. OneSet shrinks Stage1 to a small known deck, so the dealt phrases and
 * the order a set completes in can be predicted. Most tests call WaitForDeal between steps so the
 * last pick has been spoken and judged before they assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Syrilia.PelteVio;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The rules that the jobs rest on, related cases together.</summary>
    public class RuleTests : Play
    {
        /// <summary>Stage1 becomes one set of the given size with themes A, and three one-phrase sets.</summary>
        static Action<JsonNode> OneSet(int size, bool fillers = false) => m =>
        {
            // Builds set 1 with positions 1 to size, all of theme A, so size 3 gives a1, a2, a3 in
            // order.
            var phrases = new JsonArray();
            for (int pos = 1; pos <= size; pos++) phrases.Add(new JsonObject { ["Phrase"] = "a" + pos, ["Theme"] = "A", ["Id"] = 1, ["Pos"] = pos });
            // Adds b, c and d as one-phrase sets, each with its own theme, so picking any of them
            // changes the theme away from A.
            foreach (var (name, id) in new[] { ("b", 2), ("c", 3), ("d", 4) }) phrases.Add(new JsonObject { ["Phrase"] = name, ["Theme"] = name, ["Id"] = id, ["Pos"] = 1 });
            m["StagePhrases"][1]["Phrases"] = phrases;
            // Without fillers the list at index 0 is emptied, so the only phrases that can be
            // dealt are the deck built above.
            if (!fillers) m["StagePhrases"][0]["Phrases"] = new JsonArray();
            // A 600 second limit keeps the clock from ending the test, and gives the round numbers
            // used by the time assertions.
            m["CommonParams"]["TimeLimit"] = 600;
        };

        /// <summary>
        /// Matches on the exact text shown, which equals the phrase because these short phrases
        /// carry no size tags for replaceFontSize to change.
        /// </summary>
        static Func<PhraseButton, bool> Text(string phrase) => b => b.PhraseText.text == phrase;
        /// <summary>
        /// In a OneSet deck only set 1's phrases start with "a", so this accepts any phrase of that
        /// set.
        /// </summary>
        static readonly Func<PhraseButton, bool> AnyA = b => b.PhraseText.text.StartsWith("a");

        /// <summary>Picks each phrase in turn, each spoken before the next is picked.</summary>
        void Say(params string[] phrases)
        {
            // Pick returns null when no offered button matches, so a phrase that was not dealt
            // fails here instead of being skipped.
            foreach (var phrase in phrases) Assert.NotNull(Pick(Text(phrase)));
        }
        /// <summary>
        /// timeLeft is private, so it is read by reflection through the base class helper.
        /// </summary>
        float TimeLeft => Field<float>(Scene, "timeLeft");

        [Fact]
        public void ASetInOrderIsPerfectAndOutOfOrderIsGreat()
        {
            Boot("Stage1", OneSet(3));
            // The first round says a3 before a2, which completes the set out of order, and the
            // judge gives Great. The second round is in order and gives Perfect.
            Say("a1", "a3", "a2");
            WaitForDeal();
            Assert.Contains("judge: Great", Shown());
            Say("a1", "a2", "a3");
            WaitForDeal();
            Assert.Contains("judge: Perfect", Shown());
        }

        [Fact]
        public void ASetFinishedBeforeTheEndOfTheQueueCountsWhenSpoken()
        {
            Boot("Stage1", OneSet(2));
            WaitForDeal();
            // a1 is picked without waiting for it to be spoken, so the set can be finished while
            // a1 is still queued.
            Screen.Play(Example.Screen.Slot(Offered().First(Text("a1"))));
            Run(0.6f);
            var last = Offered().First(Text("a2"));
            // The pink marker shows that a2 would complete the set.
            Assert.True(last.ButtonPink.gameObject.activeSelf);
            Screen.Play(Example.Screen.Slot(last));
            Run(0.6f);
            // Once both phrases of set 1 are taken, only openers (Pos 1) are offered.
            Assert.True(Offered().All(b => PhraseOf(b).Pos == 1));
            Screen.Play(Example.Screen.Slot(Offered().First(Text("b"))));
            // a1, a2 and b are all still queued at this point, so nothing has been spoken yet.
            Assert.Equal(3, Scene.SaidArea.GetSaidCount());
            WaitForDeal();
            // Two Perfects are expected, one for set 1 and one for the one-phrase set b, each
            // judged when it is spoken.
            Assert.Equal(2, Shown().Split("judge: Perfect").Length - 1);
        }

        [Fact]
        public void ThePoolRefillsWhenTooFewOpeningsAreLeft()
        {
            Boot("Stage1", OneSet(2));
            Say("a1");
            WaitForDeal();
            // After a1, the offer is a2 plus the three remaining openers.
            Assert.Equal(new[] { "a2", "b", "c", "d" }, Offered().Select(b => b.PhraseText.text).OrderBy(t => t));
            Say("a2");
            WaitForDeal();
            // Once a2 is taken no opener of set 1 is left, so the pool refills and a1 comes back.
            Assert.Equal(new[] { "a1", "b", "c", "d" }, Offered().Select(b => b.PhraseText.text).OrderBy(t => t));
        }

        [Fact]
        public void TheAnswerKeysPickTheAnswer()
        {
            // Fillers are kept here, so the deal has more than one kind of phrase to choose an
            // answer from.
            Boot("Stage1", OneSet(2, true));
            Say("a1");
            WaitForDeal();
            // Exactly one offered button carries the private answer flag.
            var answer = Offered().Single(b => Field<bool>(b, "answer"));
            // The Q key is not one of the slot keys X, Y, A and B. It selects the answer button
            // wherever that button sits.
            Screen.Play("Q");
            Assert.Equal("Selected", answer.ButtonAnimator.CurrentState);
            Assert.Equal(PhraseOf(answer).Phrase, Scene.SaidArea.GetSelectedPhrases().Last().Phrase);
        }

        [Fact]
        public void AStreakOfOneThemeAddsTwoSecondsOnItsFourthPick()
        {
            Boot("Stage1", OneSet(4));
            for (int pick = 1; pick <= 4; pick++)
            {
                WaitForDeal();
                float before = TimeLeft;
                Pick(AnyA);
                // The clock also ticks for the frame in which the pick is spoken, so one deltaTime
                // is subtracted. The +2 bonus applies only to the fourth A pick.
                Assert.Equal(before + (pick == 4 ? 2 : 0) - Time.deltaTime, TimeLeft, 0.001f);
            }
        }

        [Fact]
        public void AnEmptyBarCostsAFifthOfTheLimitAndShowsTheCountdown()
        {
            Boot("Stage1", OneSet(2));
            // After a1 is spoken the queue is empty, and the next bar runs with nothing to say.
            Say("a1");
            WaitForDeal();
            Assert.Contains("countdown:", Shown());
            float before = TimeLeft;
            // Keeps the time from the frame before Bad appears, so the penalty can be measured
            // across that single frame.
            while (!Shown().Contains("judge: Bad"))
            {
                before = TimeLeft;
                Screen.Frame();
            }
            // With the limit at 600 the penalty is 600 / 5 = 120 seconds, plus that frame's tick.
            Assert.Equal(before - 600 / 5 - Time.deltaTime, TimeLeft, 0.001f);
        }

        [Fact]
        public void RecoveredTimeIsCappedAtTheLimit()
        {
            // A Recover2 of 900 is more than the 600 limit, so finishing the two-phrase set tries
            // to overfill the clock.
            Boot("Stage1", m => { OneSet(2)(m); m["CommonParams"]["Recover2"] = 900; });
            Say("a1", "a2");
            while (!Shown().Contains("judge:"))
            {
                Screen.Frame();
            }
            // The clock is clamped to 600 and then ticks once.
            Assert.Equal(600 - Time.deltaTime, TimeLeft, 0.001f);
        }

        [Fact]
        public void TheBeatSpeedsUpEveryFewPhrasesDownToTheMaximum()
        {
            // SpeedUpCount 2 makes every second phrase shorten the beat by the SpeedUp of 0.1.
            Boot("Stage1", m => { OneSet(4)(m); m["CommonParams"]["SpeedUpCount"] = 2; m["CommonParams"]["SpeedUp"] = 0.1; });
            Pick(AnyA);
            Pick(AnyA);
            WaitForDeal();
            Assert.Equal(0.46f, Scene.Beat.BeatTime, 0.001f);
            Pick(AnyA);
            Pick(AnyA);
            WaitForDeal();
            // Four phrases would take the beat below the maximum, so it stops at SpeedMax.
            Assert.Equal(Params.SpeedMax, Scene.Beat.BeatTime);
        }

        [Fact]
        public void AThemeChangeWithAnUnfinishedSetReturnsItsPhrasesAndResetsTheCombo()
        {
            Boot("Stage1", OneSet(3));
            Say("a1", "a2");
            WaitForDeal();
            // Combo counts both phrases of the unfinished set.
            Assert.Equal(2, Field<int>(Scene, "Combo"));
            Say("b");
            WaitForDeal();
            Assert.Equal(0, Field<int>(Scene, "Combo"));
            // loadedPhrases is the private pool that deals come from. The abandoned a1 and a2 are
            // expected back in it.
            var pool = Field<List<DataManager.SinglePhrase>>(Scene, "loadedPhrases").Select(p => p.Phrase).ToList();
            Assert.Contains("a1", pool);
            Assert.Contains("a2", pool);
        }

        /// <summary>
        /// A ScoreYaku of 50000 makes each completed set worth enough to climb grades quickly.
        /// </summary>
        static Action<JsonNode> HighScores = m =>
        {
            m["CommonParams"]["ScoreYaku"] = 50000;
            m["CommonParams"]["TimeLimit"] = 600;
        };

        [Fact]
        public void AFullLapGoesThroughTheFinalSceneToTheNextLap()
        {
            Boot("Stage1", HighScores);
            var scene = Scene;
            PlayUntil(s => scene.CharaSpecial.TargetImage.sprite?.name == "chara_special3");
            // Leaving the special character for the final one should switch the music to
            // BGM_STAGE3 and the background to the final one.
            string shown = PlayUntil(s => scene.CharaFinal.TargetImage.sprite?.name == "chara_final_1");
            Assert.Contains(SoundManager.instance.BGM_STAGE3, shown);
            Assert.True(scene.BackgroundFinal.activeSelf);
            Assert.False(scene.BackgroundSpecial.activeSelf);
            PlayUntil(s => scene.CharaFinal.TargetImage.sprite?.name == "chara_final_3");
            // _repeat becomes 1 when the game wraps from the final scene back to the Stage1
            // background.
            PlayUntil(s => Field<int>(scene, "_repeat") == 1 && scene.Bg_Stage1.activeSelf);
            Assert.True(Field<int>(scene, "_stageGrade") <= 1);
            Assert.False(scene.BackgroundFinal.activeSelf);
            Assert.True(Field<int>(scene, "Score") >= DataManager.instance.GetClearScore(0, 2));
        }

        [Fact]
        public void TheTopOfStage3EndsTheGame()
        {
            Boot("Stage3", HighScores);
            var scene = Scene;
            // Starting at Stage3, good picks run until the result popup animates.
            string shown = PlayUntil(s => scene.ResultPopup.ResultAnim.CurrentState != null);
            Assert.Equal(12, Field<int>(scene, "_stageGrade"));
            Assert.Equal(0, Field<int>(scene, "_repeat"));
            Assert.True(scene.BackgroundTheEnd.activeSelf);
            Assert.Contains(SoundManager.instance.BOMB, shown);
            // At the end the beat is stopped and the BOMB sound has played.
            Assert.False(scene.Beat.isActiveBeat());
        }

        /// <summary>
        /// The cases sit on each side of every threshold: S from 200000, A from 100000, B from
        /// 50000, C below that. 300000 changes only the title.
        /// </summary>
        [Theory]
        [InlineData(300000, "S", "伝説の話し手")]
        [InlineData(200000, "S", "名人")]
        [InlineData(199999, "A", "人気者")]
        [InlineData(100000, "A", "人気者")]
        [InlineData(99999, "B", "話し上手")]
        [InlineData(50000, "B", "話し上手")]
        [InlineData(49999, "C", "見習い")]
        public void TheRankAndTitleFollowTheScore(int score, string rank, string title)
        {
            Boot();
            Screen.Frame();
            var result = Scene.ResultPopup;
            result.Show(score, 0);
            var badges = new Dictionary<string, GameObject> { ["S"] = result.Rank.Rank_S, ["A"] = result.Rank.Rank_A, ["B"] = result.Rank.Rank_B, ["C"] = result.Rank.Rank_C };
            Assert.Equal(new[] { rank }, badges.Where(b => b.Value.activeSelf).Select(b => b.Key));
            Assert.Equal("<size=42>段位</size> " + title, result.Text_Dan.text);
            // Waits four seconds so the popup reaches the point where it plays the rank sound.
            Run(4);
            var sounds = new Dictionary<string, string> { ["S"] = SoundManager.instance.RESULT_SHOW_RANK_S, ["A"] = SoundManager.instance.RESULT_SHOW_RANK_A, ["B"] = SoundManager.instance.RESULT_SHOW_RANK_B, ["C"] = SoundManager.instance.RESULT_SHOW_RANK_C };
            string shown = Shown();
            // Exactly one rank sound is expected in the log.
            Assert.Equal(new[] { rank }, sounds.Where(s => shown.Contains(s.Value)).Select(s => s.Key));
        }

        [Fact]
        public void TheBestScoreIsKeptOnlyWhenHigher()
        {
            Boot("Stage2");
            Screen.Frame();
            // The best score is stored under a key named after the stage.
            PlayerPrefs.SetInt("Score_Stage2", 5000);
            Scene.ResultPopup.Show(4000, 0);
            Assert.Equal(5000, PlayerPrefs.GetInt("Score_Stage2", 0));
            Scene.ResultPopup.Show(6000, 0);
            Assert.Equal(6000, PlayerPrefs.GetInt("Score_Stage2", 0));
            // Saving Stage2's score must leave Stage1's key at its default of 0.
            Assert.Equal(0, PlayerPrefs.GetInt("Score_Stage1", 0));
        }

        [Fact]
        public void TheBestPhraseIsShortenedToFitKeepingItsColours()
        {
            Boot();
            Screen.Frame();
            var result = Scene.ResultPopup;
            string set = "<color=\"yellow\">お昼は</color> <color=\"yellow\">カレーが</color>";
            // The colour-tagged set is kept whole, and the words after it are cut and replaced by
            // "...". With more words, fewer of them survive.
            result.SetBest("お昼は カレーが", set + " えーと それで", 4200);
            Assert.Equal(set + " えーと ...", result.Best1_TextFull.text);
            result.SetBest("お昼は カレーが", set + " えーと なるほど ですよね それで えーと", 4200);
            Assert.Equal(set + " ...", result.Best1_TextFull.text);
            Assert.Equal("お昼は カレーが", result.Best1_Text.text);
            Assert.Equal("4200", result.Best1_Score.text);
            result.SetBest("なし", "短い", 0);
            Assert.Equal("短い", result.Best1_TextFull.text);
            // A score of 0 shows an empty score label, not "0".
            Assert.Equal("", result.Best1_Score.text);
        }

        [Fact]
        public void SoundsMergeWithinAFrameAndStopWhenChannelsAreFull()
        {
            Boot();
            var sound = SoundManager.instance;
            var first = sound.PlaySe("levelup");
            // A second play of the same effect in the same frame returns the same source and does
            // not start another.
            Assert.Same(first, sound.PlaySe("levelup"));
            Assert.Single(sound.GetComponents<AudioSource>(), s => s.isPlaying);
            Screen.Frame();
            Assert.NotSame(first, sound.PlaySe("levelup"));
            var names = Resources.LoadAll<AudioClip>("Audio/SE").Select(c => c.name).ToList();
            // Playing every effect in turn should run out of channels before the list ends.
            Assert.True(names.TakeWhile(n => sound.PlaySe(n) != null).Count() < names.Count);
            // The channel limit is 16 playing sources.
            Assert.Equal(16, sound.GetComponents<AudioSource>().Count(s => s.isPlaying));
            Assert.Null(sound.PlaySe("no_such_sound"));
            // Unknown effects and voices fail softly with null or 0, but an unknown BGM throws.
            Assert.Throws<KeyNotFoundException>(() => sound.PlayBgm("no_such_bgm"));
            Assert.Equal(0, sound.GetVoiceLength("no_such_voice"));
            Run(0.3f);
            sound.MasterSEVolume = 0;
            // With the master effect volume at 0, effects and voices are not started and null is
            // returned.
            Assert.Null(sound.PlaySe("levelup"));
            Assert.Null(sound.PlayVoice("common_1"));
        }

        [Fact]
        public void AHiddenBeatStillCallsTheBarsAndTheClapFollowsTheCombo()
        {
            Boot();
            Run(2.2f);
            var beat = Scene.Beat;
            var background = Scene.Bg_Stage1.GetComponent<Animator>();
            beat.HideBeatSound(true);
            // Discards what has been shown so far, so the next assertion sees only the hidden
            // bars.
            Shown();
            Bars(background, 4);
            Assert.DoesNotContain("note_", Shown());
            beat.HideBeatSound(false);
            beat.SetActiveClap(true);
            Bars(background, 4);
            // With the clap on, one clap sounds per bar over the four bars.
            Assert.Contains("note_clap x4", Shown());
        }

        /// <summary>Runs frames until the background has beaten the given number of bars.</summary>
        void Bars(Animator background, int bars)
        {
            // The background animation plays once per bar, so its PlayCount is used to count bars.
            for (int start = background.PlayCount; background.PlayCount - start < bars;) Screen.Frame();
        }

        [Fact]
        public void SetSizesSetStringsAndClearScoresFollowTheMaster()
        {
            Boot();
            var data = DataManager.instance;
            Assert.Equal(2, data.GetPhraseCount("Stage3", 5));
            // An unknown set id gives -1.
            Assert.Equal(-1, data.GetPhraseCount("Stage3", 9));
            // The strings of a set are padded with null to four entries.
            Assert.Equal(new[] { "そろそろ", "おしまい", null, null }, data.GetPhraseString("Stage3", 5));
            // An unknown stage gives null instead of throwing.
            Assert.Null(data.GetPhrases("Stage9"));
            Assert.Equal(750000, data.GetClearScore(1, 2));
            Assert.Equal(762400000, data.GetClearScore(99, 0));
            Assert.Equal(772400000, data.GetClearScore(100, 0));
            Assert.Equal(787500000, data.GetClearScore(150, 2));
        }

        [Fact]
        public void SizeTagsAreScaledToTheBaseSize()
        {
            // Sizes scale by base / 100, so 60 at base 90 becomes 54. At base 100 they are
            // unchanged, and text without tags is left as it is.
            Assert.Equal("<size=54>めちゃくちゃ</size>", GameManager.replaceFontSize("<size=60>めちゃくちゃ</size>", 90));
            Assert.Equal("a<size=60>b</size><size=30>c</size>", GameManager.replaceFontSize("a<size=60>b</size><size=30>c</size>", 100));
            Assert.Equal("朝の電車", GameManager.replaceFontSize("朝の電車", 90));
        }

        [Fact]
        public void ButtonsAreHiddenWhenTimeRunsOutWhilePicking()
        {
            // A 3 second limit runs out within the four seconds run below.
            Boot("Stage1", m => m["CommonParams"]["TimeLimit"] = 3);
            WaitForDeal();
            var dealt = Offered();
            Run(4);
            // Buttons are either destroyed, which compares as null in Unity, or left in the Hide
            // state.
            Assert.All(dealt, b => Assert.True(b == null || b.ButtonAnimator.CurrentState == "Hide"));
            Assert.Empty(Offered());
        }

        [Fact]
        public void TheBestPhraseScoresTheSetOnce()
        {
            // ScoreCombo 0 removes the combo part, so the score is just the two spoken phrases
            // plus the set.
            Boot("Stage1", m => { OneSet(2)(m); m["CommonParams"]["ScoreCombo"] = 0; });
            Say("a1", "a2");
            WaitForDeal();
            Run(1);
            Assert.Equal(Field<int>(Scene, "Score"), Scene.ResultBestPhrase.score);
            // Each phrase scores SpeakScoreYaku, and the set adds ScoreYaku times two times
            // ScoreOrder. The best phrase's score must equal the total, so the set is counted only
            // once.
            Assert.Equal(2 * Params.SpeakScoreYaku + (int)(2 * Params.ScoreYaku * Params.ScoreOrder), Scene.ResultBestPhrase.score);
        }
    }
}
