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
            var phrases = new JsonArray();
            for (int pos = 1; pos <= size; pos++) phrases.Add(new JsonObject { ["Phrase"] = "a" + pos, ["Theme"] = "A", ["Id"] = 1, ["Pos"] = pos });
            foreach (var (name, id) in new[] { ("b", 2), ("c", 3), ("d", 4) }) phrases.Add(new JsonObject { ["Phrase"] = name, ["Theme"] = name, ["Id"] = id, ["Pos"] = 1 });
            m["StagePhrases"][1]["Phrases"] = phrases;
            if (!fillers) m["StagePhrases"][0]["Phrases"] = new JsonArray();
            m["CommonParams"]["TimeLimit"] = 600;
        };

        static Func<PhraseButton, bool> Text(string phrase) => b => b.PhraseText.text == phrase;
        static readonly Func<PhraseButton, bool> AnyA = b => b.PhraseText.text.StartsWith("a");

        /// <summary>Picks each phrase in turn, each spoken before the next is picked.</summary>
        void Say(params string[] phrases)
        {
            foreach (var phrase in phrases) Assert.NotNull(Pick(Text(phrase)));
        }
        float TimeLeft => Field<float>(Scene, "timeLeft");

        [Fact]
        public void ASetInOrderIsPerfectAndOutOfOrderIsGreat()
        {
            Boot("Stage1", OneSet(3));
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
            Screen.Play(Example.Screen.Slot(Offered().First(Text("a1"))));
            Run(0.6f);
            var last = Offered().First(Text("a2"));
            Assert.True(last.ButtonPink.gameObject.activeSelf);
            Screen.Play(Example.Screen.Slot(last));
            Run(0.6f);
            Assert.True(Offered().All(b => PhraseOf(b).Pos == 1));
            Screen.Play(Example.Screen.Slot(Offered().First(Text("b"))));
            Assert.Equal(3, Scene.SaidArea.GetSaidCount());
            WaitForDeal();
            Assert.Equal(2, Shown().Split("judge: Perfect").Length - 1);
        }

        [Fact]
        public void ThePoolRefillsWhenTooFewOpeningsAreLeft()
        {
            Boot("Stage1", OneSet(2));
            Say("a1");
            WaitForDeal();
            Assert.Equal(new[] { "a2", "b", "c", "d" }, Offered().Select(b => b.PhraseText.text).OrderBy(t => t));
            Say("a2");
            WaitForDeal();
            Assert.Equal(new[] { "a1", "b", "c", "d" }, Offered().Select(b => b.PhraseText.text).OrderBy(t => t));
        }

        [Fact]
        public void TheAnswerKeysPickTheAnswer()
        {
            Boot("Stage1", OneSet(2, true));
            Say("a1");
            WaitForDeal();
            var answer = Offered().Single(b => Field<bool>(b, "answer"));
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
                Assert.Equal(before + (pick == 4 ? 2 : 0) - Time.deltaTime, TimeLeft, 0.001f);
            }
        }

        [Fact]
        public void AnEmptyBarCostsAFifthOfTheLimitAndShowsTheCountdown()
        {
            Boot("Stage1", OneSet(2));
            Say("a1");
            WaitForDeal();
            Assert.Contains("countdown:", Shown());
            float before = TimeLeft;
            while (!Shown().Contains("judge: Bad"))
            {
                before = TimeLeft;
                Screen.Frame();
            }
            Assert.Equal(before - 600 / 5 - Time.deltaTime, TimeLeft, 0.001f);
        }

        [Fact]
        public void RecoveredTimeIsCappedAtTheLimit()
        {
            Boot("Stage1", m => { OneSet(2)(m); m["CommonParams"]["Recover2"] = 900; });
            Say("a1", "a2");
            while (!Shown().Contains("judge:"))
            {
                Screen.Frame();
            }
            Assert.Equal(600 - Time.deltaTime, TimeLeft, 0.001f);
        }

        [Fact]
        public void TheBeatSpeedsUpEveryFewPhrasesDownToTheMaximum()
        {
            Boot("Stage1", m => { OneSet(4)(m); m["CommonParams"]["SpeedUpCount"] = 2; m["CommonParams"]["SpeedUp"] = 0.1; });
            Pick(AnyA);
            Pick(AnyA);
            WaitForDeal();
            Assert.Equal(0.46f, Scene.Beat.BeatTime, 0.001f);
            Pick(AnyA);
            Pick(AnyA);
            WaitForDeal();
            Assert.Equal(Params.SpeedMax, Scene.Beat.BeatTime);
        }

        [Fact]
        public void AThemeChangeWithAnUnfinishedSetReturnsItsPhrasesAndResetsTheCombo()
        {
            Boot("Stage1", OneSet(3));
            Say("a1", "a2");
            WaitForDeal();
            Assert.Equal(2, Field<int>(Scene, "Combo"));
            Say("b");
            WaitForDeal();
            Assert.Equal(0, Field<int>(Scene, "Combo"));
            var pool = Field<List<DataManager.SinglePhrase>>(Scene, "loadedPhrases").Select(p => p.Phrase).ToList();
            Assert.Contains("a1", pool);
            Assert.Contains("a2", pool);
        }
    }
}
