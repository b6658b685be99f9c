/*
 * Drives the game from standard input and prints what the screen shows after each accepted
 * command. Main boots the built scenes, then hands each trimmed line to Screen.Play, which turns
 * it into a pad press, a key press, a button click or a run of frames. Screen.Frame is the only
 * place here that advances frames. After each frame it notes new speech balloons, judges and plays
 * of the recovery text in a list. Show prints the list and then empties it, along with the sound
 * clips started since the last Show. The loop ends when input runs out or a named scene outside
 * Scenes.Built becomes active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rewired;
using Syrilia.PelteVio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Starts the game on the engine stand-in, turns typed commands into presses and prints what
    /// the screen shows after each.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            // The first argument picks the stage handed to GameManager; with no arguments the run
            // starts at Stage1.
            Scenes.Boot(args.Length > 0 ? args[0] : "Stage1");
            var screen = new Screen();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // An unknown command prints the untrimmed line after "? " and shows no screen, so
                // nothing noted is lost before the next Show.
                if (!screen.Play(line.Trim()))
                {
                    Console.WriteLine("? " + line);
                    continue;
                }
                Console.Write(screen.Show());
                string scene = SceneManager.GetActiveScene().name;
                // An empty name does not end the loop; only a named scene that has no builder in
                // Scenes.Built does.
                if (scene != "" && !Scenes.Built.Contains(scene)) break;
            }
        }
    }

    public class Screen
    {
        /// <summary>
        /// The set compares by reference rather than with the engine's equality, under which
        /// destroyed objects equal null, so each balloon or judge object is reported once.
        /// </summary>
        readonly HashSet<object> seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        readonly List<string> shown = new List<string>();
        /// <summary>
        /// The GameScene whose recovery animation is being followed, and how many of its plays were
        /// already reported; a different scene object starts the count again at zero.
        /// </summary>
        GameScene recoverScene;
        int recoverPlays;

        /// <summary>
        /// Gives the first object of the type, or null when there is none.
        /// </summary>
        static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// A number runs that many seconds; X, Y, A, B, Up and Down press that pad button; Q, W and
        /// Escape press and release that key; Retry and Next click that button; empty runs a frame.
        /// </summary>
        public bool Play(string command)
        {
            switch (command)
            {
                case "":
                    Frame();
                    return true;
                case "X": case "Y": case "A": case "B": case "Up": case "Down":
                    // The press counts as down in the next frame only, so the Frame that follows
                    // is the one the game reads it in.
                    ReInput.players.GetPlayer(0).Press("Pad_" + command);
                    Frame();
                    return true;
                case "Q": case "W": case "Escape":
                    // A key command takes two frames, one held and one released.
                    var key = Enum.Parse<KeyCode>(command);
                    Engine.SetKey(key, true);
                    Frame();
                    Engine.SetKey(key, false);
                    Frame();
                    return true;
                case "Retry": case "Next":
                    // Result buttons are found by object name, so a Retry or Next that is not on
                    // screen makes the command fail and print "?".
                    var button = UnityEngine.Object.FindObjectsOfType<BaseButton>().FirstOrDefault(b => b.name == command);
                    if (button == null) return false;
                    button.OnPointerDown(new PointerEventData());
                    button.OnPointerUp(new PointerEventData());
                    Frame();
                    return true;
            }
            if (!float.TryParse(command, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) return false;
            // Rounds the seconds to whole frames: 2 at a step of 0.02 runs 100 frames, and zero or
            // a negative number runs none.
            for (int i = (int)Math.Round(seconds / Time.deltaTime); i > 0; i--) Frame();
            return true;
        }

        /// <summary>Runs one frame and notes the balloons, judges and recoveries that appeared.</summary>
        public void Frame()
        {
            Engine.Frame();
            foreach (var balloon in UnityEngine.Object.FindObjectsOfType<SpeakBalloon>())
            {
                // The text sits at Body/Text, as the balloon prefab is built; newlines are escaped
                // so that each entry stays on one printed line.
                if (seen.Add(balloon)) shown.Add("balloon: " + Line(balloon.transform.Find("Body").Find("Text").GetComponent<UnityEngine.UI.Text>().text));
            }
            foreach (var judge in UnityEngine.Object.FindObjectsOfType<JudgeObject>())
            {
                // A judge with no state yet is not marked as seen, so it is reported on a later
                // frame once its animation has started.
                if (judge.Anim.CurrentState != null && seen.Add(judge)) shown.Add("judge: " + judge.Anim.CurrentState);
            }
            var scene = Find<GameScene>();
            if (scene != recoverScene)
            {
                recoverScene = scene;
                recoverPlays = 0;
            }
            // When several plays happen between two frames, only the text current at this frame is
            // reported, once.
            if (scene != null && scene.RecoverTextAnim.PlayCount != recoverPlays)
            {
                recoverPlays = scene.RecoverTextAnim.PlayCount;
                shown.Add("recover: " + scene.RecoverText.text);
            }
        }

        /// <summary>The phrase buttons on screen, leaving out those that are hiding.</summary>
        public static IEnumerable<PhraseButton> Buttons(GameScene scene)
            => UnityEngine.Object.FindObjectsOfType<PhraseButton>().Where(b => b.transform.parent == scene.ButtonArea.transform
                && b.ButtonAnimator.CurrentState != "Hide" && b.ButtonAnimator.CurrentState != "Selected");

        /// <summary>The pad button of the slot a phrase button stands in.</summary>
        public static string Slot(PhraseButton b)
        {
            var anchor = b.GetComponent<RectTransform>().anchorMin;
            // Reads the anchors that Scenes.Slot sets: (0,1) gives X, (1,1) Y, (0,0) A and (1,0)
            // B, the same names Play presses.
            return anchor.y == 1 ? (anchor.x == 0 ? "X" : "Y") : (anchor.x == 0 ? "A" : "B");
        }

        static string Line(string text) => text.Replace("\n", "\\n");

        public string Show()
        {
            var s = new StringBuilder();
            s.AppendLine("scene: " + SceneManager.GetActiveScene().name);
            var scene = Find<GameScene>();
            if (scene != null)
            {
                var h = scene.SceneHeader;
                // A hidden combo or score pool prints "-" rather than its stale text.
                string combo = h.Anim_Combo.CurrentState == "Hide" ? "-" : h.Text_Combo.text;
                string pool = h.Anim_ScorePool.CurrentState == "Hide" ? "-" : h.Text_ScorePool.text;
                // The life fill is a fraction, so 0.5 prints as 50%.
                s.AppendLine($"score {h.Text_Score.text}  combo {combo}  pool {pool}  time {h.Image_Life.fillAmount * 100:0}%");
                s.AppendLine("theme: " + scene.ThemeText.text);
                foreach (var b in Buttons(scene))
                {
                    s.AppendLine($"  {Slot(b)}: {Line(b.PhraseText.text)}  [{(b.ThemeObj.activeSelf ? b.ThemeText.text : "-")}]{(b.ButtonPink.gameObject.activeSelf ? "  pink" : "")}");
                }
                var area = scene.SaidArea;
                // Lists the active said phrases in child order joined by " / ", followed by the
                // added text while its object is shown.
                s.AppendLine("said: " + string.Join(" / ", area.SaidArea.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                    .Select(t => Line(t.GetComponent<SaidPhrase>().Text_Message.text)))
                    + (area.AddObj.activeSelf ? "  " + area.AddText.text : ""));
                if (scene.TimerObj.Anim.CurrentState == "Show") s.AppendLine("countdown: " + scene.TimerObj.TimerLeft.text);
                var r = scene.ResultPopup;
                // The result block appears once the popup's animator has started any state.
                if (r.ResultAnim.CurrentState != null)
                {
                    // Takes the first active rank of S, A, B and C; with none active the rank
                    // prints empty.
                    var rank = new[] { ("S", r.Rank.Rank_S), ("A", r.Rank.Rank_A), ("B", r.Rank.Rank_B), ("C", r.Rank.Rank_C) }.FirstOrDefault(x => x.Item2.activeSelf).Item1;
                    s.AppendLine($"result: score {r.Text_Score.text}  combo {r.Text_Combo.text}  rank {rank}  {r.Text_Dan.text}");
                    s.AppendLine($"best: {r.Best1_Text.text} / {r.Best1_TextFull.text}  {r.Best1_Score.text}");
                }
            }
            foreach (var tile in UnityEngine.Object.FindObjectsOfType<SingleStage>())
            {
                s.AppendLine($"tile {tile.name}: {tile.Bg.sprite?.name} {tile.Chara.sprite?.name}");
            }
            foreach (var line in shown) s.AppendLine(line);
            // Emptied after printing so that each noted event appears in one Show only.
            shown.Clear();
            if (Engine.StartedClips.Count > 0)
            {
                // Repeats are grouped in the order they first appear: hit, hit, ok prints as "hit
                // x2, ok".
                s.AppendLine("sounds: " + string.Join(", ", Engine.StartedClips.GroupBy(c => c).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
                Engine.StartedClips.Clear();
            }
            return s.ToString();
        }
    }
}
