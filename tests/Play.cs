using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Example;
using Syrilia.PelteVio;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// Boots the game as the start program does, with preferences in a folder of the test's own,
    /// and plays it through the start program's commands.
    /// </summary>
    public abstract class Play : IDisposable
    {
        protected readonly Screen Screen = new Screen();
        readonly string prefs = Directory.CreateTempSubdirectory().FullName;

        protected Play()
        {
            PlayerPrefs.Folder = prefs;
            UnityEngine.Random.InitState(7);
        }

        public void Dispose()
        {
            Assert.Empty(Engine.Exceptions);
            Directory.Delete(prefs, true);
        }

        /// <summary>Boots and runs the first frame, which loads the master and opens GameScene.</summary>
        protected void Boot(string stage = "Stage1", Action<JsonNode> master = null)
        {
            Scenes.Boot(stage);
            Screen.Frame();
            if (master != null)
            {
                var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Resources.Folder, "MasterData/Common.json")));
                master(json);
                DataManager.instance.SetCommonMasterFromJson(json.ToJsonString());
            }
        }

        protected static GameScene Scene => UnityEngine.Object.FindObjectsOfType<GameScene>().FirstOrDefault();
        protected static DataManager.CommonParam Params => DataManager.instance._CommonMaster.CommonParams;
        protected void Run(float seconds) => Screen.Play(seconds.ToString(CultureInfo.InvariantCulture));
        protected string Shown() => Screen.Show();

        protected static T Field<T>(object target, string name)
            => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        protected static List<PhraseButton> Offered() => Screen.Buttons(Scene).ToList();

        protected static DataManager.SinglePhrase PhraseOf(PhraseButton button)
            => DataManager.instance.GetPhrases("Common").Concat(DataManager.instance.GetPhrases(GameManager.instance.StageName))
                .First(p => GameManager.replaceFontSize(p.Phrase, 100) == button.PhraseText.text);

        /// <summary>Whether a button has slid into its slot.</summary>
        protected static bool Settled(PhraseButton button)
        {
            var slot = new Dictionary<string, GameObject> { ["X"] = Scene.PhraseTopLeft, ["Y"] = Scene.PhraseTopRight, ["A"] = Scene.PhraseBottomLeft, ["B"] = Scene.PhraseBottomRight }[Screen.Slot(button)];
            return Vector2.Distance(slot.GetComponent<RectTransform>().anchoredPosition, button.GetComponent<RectTransform>().anchoredPosition) < 1;
        }

        /// <summary>Waits for a full deal while nothing is queued, so a pick is spoken on the next bar.</summary>
        protected void WaitForDeal()
        {
            for (int i = 0; i < 3000; i++)
            {
                if (Offered().Count == 4 && Offered().All(Settled) && Scene.SaidArea.GetSaidCount() == 0) return;
                if (Scene.ResultPopup.ResultAnim.CurrentState != null) return;
                Screen.Frame();
            }
            throw new TimeoutException("no deal: " + Shown());
        }

        /// <summary>Picks the first offered phrase that a preference wants, trying them in order.</summary>
        protected DataManager.SinglePhrase Pick(params Func<PhraseButton, bool>[] preferences)
        {
            WaitForDeal();
            var button = preferences.Select(want => Offered().FirstOrDefault(want)).FirstOrDefault(b => b != null);
            if (button == null) return null;
            var phrase = PhraseOf(button);
            int queued = Scene.SaidArea.GetSaidCount();
            for (int i = 0; i < 400 && Scene.SaidArea.GetSaidCount() == queued; i++)
            {
                Screen.Play(Screen.Slot(button));
            }
            return phrase;
        }

        DataManager.SinglePhrase open;
        protected readonly List<DataManager.SinglePhrase> Picks = new List<DataManager.SinglePhrase>();

        /// <summary>Makes good picks, each spoken before the next, until done; returns what was shown.</summary>
        protected string PlayUntil(Func<string, bool> done)
        {
            string shown = "";
            for (int i = 0; i < 100 && !done(shown += Shown()); i++)
            {
                PickGood();
                WaitForDeal();
            }
            return shown;
        }

        /// <summary>
        /// A good pick: one that finishes the set, else the next phrase of the open set, else an
        /// opening when no set is open, else a filler, else anything.
        /// </summary>
        protected DataManager.SinglePhrase PickGood()
        {
            var picked = Pick(b => b.ButtonPink.gameObject.activeSelf,
                b => open != null && PhraseOf(b).Id == open.Id && PhraseOf(b).Pos == open.Pos + 1 && !PhraseOf(b).Common,
                b => open == null && PhraseOf(b).Pos == 1 && !PhraseOf(b).Common,
                b => PhraseOf(b).Common,
                b => true);
            Picks.Add(picked);
            if (!picked.Common)
            {
                open = picked.Pos == DataManager.instance.GetPhraseCount(GameManager.instance.StageName, picked.Id) ? null : picked;
            }
            return picked;
        }
    }
}
