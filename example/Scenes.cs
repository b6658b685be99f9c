/*
 * Builds in code the prefabs and the two scenes the game loads, and starts a run. Boot resets the
 * engine and builds the prefabs inside Engine.Build, so that Awake waits until they are wired. It
 * then registers builders for GameScene and SelectScene and creates the three managers, handing
 * the stage to GameManager. Wire fills a component's unset public or [SerializeField] fields with
 * new child objects, recursing into the game's own components. States adds animator states whose
 * end calls a named method. The builders then set the anchors, sizes and states that the game's
 * scripts and Program read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Syrilia.PelteVio;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// What the engine would load from the game's scene and prefab files, built in code and
    /// registered with the engine stand-in.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// The scenes that have builders here; Program stops once any other named scene becomes
        /// active.
        /// </summary>
        public static readonly string[] Built = { "GameScene", "SelectScene" };

        /// <summary>A clean start: the prefabs, the scenes and the three managers.</summary>
        public static void Boot(string stage)
        {
            // Reset comes first so that a second Boot starts at frame 0 with no objects, scenes or
            // prefabs left over.
            Engine.Reset();
            Engine.Build(Prefabs);
            Engine.RegisterScene("GameScene", BuildGameScene);
            Engine.RegisterScene("SelectScene", BuildSelectScene);
            // The managers are added outside a build, so each Awake runs at AddComponent, and
            // GameManager's keeps it across scene loads.
            new GameObject("DataManager").AddComponent<DataManager>();
            new GameObject("SoundManager").AddComponent<SoundManager>();
            // StageName is set after Awake but before Start, which runs in the first frame and
            // asks DataManager for the master before GameScene opens.
            new GameObject("GameManager").AddComponent<GameManager>().StageName = stage;
        }

        static void Prefabs()
        {
            var button = new GameObject("PhraseButton").AddComponent<PhraseButton>();
            button.gameObject.AddComponent<CanvasGroup>();
            // The animator is set before Wire so that Wire skips the field as already set;
            // GameSceneRef is skipped so that no child GameScene is made for it.
            button.ButtonAnimator = States(button.gameObject, "AnimationEnd", ("Selected", "PhraseButton_Selected"), ("Hide", "PhraseButton_Hide"));
            Wire(button, nameof(PhraseButton.GameSceneRef));
            // This runs after Wire, which is what created ThemeObj and the other parts used here.
            button.ThemeObj.AddComponent<Image>();
            button.ThemeText.fontSize = 24;
            // The pink look starts hidden, so a button prints "pink" only once the game turns it
            // on.
            button.ButtonPink.gameObject.SetActive(false);
            button.PhraseTextPink.gameObject.SetActive(false);
            // Registering takes the prefab out of the roots and marks it as an asset, so it never
            // runs frames itself and is only copied.
            Engine.RegisterPrefab("Prefabs/PhraseButton", button.gameObject);

            var judge = new GameObject("Judge").AddComponent<JudgeObject>();
            judge.Anim = States(judge.gameObject, "AnimationEnd", ("Bad", "Judge_Bad"), ("Ok", "Judge_Ok"), ("Great", "Judge_Great"), ("Perfect", "Judge_Perfect"));
            Engine.RegisterPrefab("Prefabs/Judge", Wire(judge).gameObject);

            var balloon = new GameObject("SpeakBalloon");
            balloon.AddComponent<SpeakBalloon>();
            balloon.AddComponent<Mover>();
            // The balloon starts its Show state on its own when it starts, and AnimationEnd is
            // called half a second later.
            States(balloon, "AnimationEnd", ("Show", "SpeakBalloon_Show")).PlayOnStart("Show");
            // Body/Text is the path Program reads the balloon's words from.
            Child(Child(balloon, "Body"), "Text").AddComponent<Text>();
            Engine.RegisterPrefab("Prefabs/SpeakBalloon", balloon);

            var said = new GameObject("SaidPhrase").AddComponent<SaidPhrase>();
            said.gameObject.AddComponent<Image>();
            said.gameObject.AddComponent<Mover>();
            said.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 60);
            Wire(said).Text_Message.fontSize = 30;
            Engine.RegisterPrefab("Prefabs/SaidPhrase", said.gameObject);
        }

        static void BuildGameScene()
        {
            // Wiring the scene also wires each of the game's components created for its fields,
            // such as the header, the result popup and the said area.
            var scene = Wire(new GameObject("GameScene").AddComponent<GameScene>());
            foreach (var bg in new[] { scene.Bg_Stage1, scene.Bg_Stage2, scene.Bg_Stage3, scene.BackgroundSpecial, scene.BackgroundFinal })
            {
                bg.AddComponent<Animator>();
            }
            // The anchors here decide which pad button Program.Slot reports for a phrase slot.
            Slot(scene.PhraseTopLeft, 0, 1);
            Slot(scene.PhraseTopRight, 1, 1);
            Slot(scene.PhraseBottomLeft, 0, 0);
            Slot(scene.PhraseBottomRight, 1, 0);

            var header = scene.SceneHeader;
            // The header carries two animators, each calling its own end method, so score pool and
            // combo animations end apart.
            header.Anim_ScorePool = States(header.gameObject, "ScorePoolAnimationEnd", ("Complete", "ScorePool_Complete"));
            header.Anim_Combo = States(header.gameObject, "ComboAnimationEnd", ("Hide", "Header_Combo_Hide"));

            var result = scene.ResultPopup;
            result.ResultAnim = States(result.gameObject, "AnimationEnd", ("Show", "ResultPopup_Show"), ("ShowDesc", "ShowDesc"));
            result.Best1_TextFull.GetComponent<RectTransform>().sizeDelta = new Vector2(400, 40);
            result.Best1_TextFull.fontSize = 28;
            // A click on either result button calls the scene method handed in here.
            ResultButton(result, "Retry", scene.Retry);
            ResultButton(result, "Next", scene.GotoNextStage);

            scene.SaidArea.SaidAreaWrap.GetComponent<RectTransform>().sizeDelta = new Vector2(1200, 70);
            scene.SaidArea.SaidArea.GetComponent<RectTransform>().sizeDelta = new Vector2(1080, 70);
        }

        static void BuildSelectScene()
        {
            // The select scene holds three tiles, Stage1 to Stage3, each told its number.
            for (int i = 1; i <= 3; i++)
            {
                Wire(new GameObject("Stage" + i).AddComponent<SingleStage>()).SetStage(i);
            }
        }

        static void Slot(GameObject slot, float x, float y)
        {
            var rect = slot.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(x, y);
            // Each box sits inward from its anchor corner: bottom right (1,0) gets an offset of
            // (-320, 120) and a size of 560 by 160.
            rect.anchoredPosition = new Vector2(x == 0 ? 320 : -320, y == 0 ? 120 : -120);
            rect.sizeDelta = new Vector2(560, 160);
        }

        static void ResultButton(Result result, string name, Action click)
        {
            var go = Child(result.gameObject, name);
            // The focus states name no method, so their end calls nothing.
            States(go, null, ("OnFocus", null), ("OnFocusOut", null));
            go.AddComponent<BaseButton>().SetClickCallback(click);
        }

        static Animator States(GameObject go, string method, params (string state, string argument)[] states)
        {
            var animator = go.AddComponent<Animator>();
            foreach (var (state, argument) in states)
            {
                // Every state lasts half a second, and its end calls the method with the argument
                // on each behaviour of the object.
                animator.AddState(state, 0.5f, method, argument);
            }
            return animator;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // Setting the parent moves the object from the roots to the parent's children, which
            // is what places it in the scene tree.
            go.transform.parent = parent.transform;
            return go;
        }

        /// <summary>
        /// Gives each unset serialized field a new child object named after the field, and each list
        /// of them one such child; the game's own parts are filled the same way in turn.
        /// </summary>
        public static T Wire<T>(T part, params string[] skip) where T : Component
        {
            foreach (var field in part.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // A field is passed over when it is named in skip, already set, or private without
                // SerializeField.
                if (skip.Contains(field.Name) || field.GetValue(part) != null
                    || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)) continue;
                var type = field.FieldType;
                if (IsPart(type))
                {
                    // A field named Text_Score of type Text, for example, gets a child object
                    // named Text_Score that carries a new Text.
                    field.SetValue(part, New(part, field.Name, type));
                }
                else if (type.IsArray && IsPart(type.GetElementType()))
                {
                    // Arrays and lists of parts get exactly one element.
                    var array = Array.CreateInstance(type.GetElementType(), 1);
                    array.SetValue(New(part, field.Name, type.GetElementType()), 0);
                    field.SetValue(part, array);
                }
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && IsPart(type.GetGenericArguments()[0]))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    list.Add(New(part, field.Name, type.GetGenericArguments()[0]));
                    field.SetValue(part, list);
                }
            }
            return part;
        }

        static bool IsPart(Type type) => type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);

        static object New(Component owner, string name, Type type)
        {
            var go = Child(owner.gameObject, name);
            if (type == typeof(GameObject)) return go;
            var made = go.AddComponent(type);
            // Only components from the game's namespace are wired further; engine parts such as
            // Text or Image are left as they are made.
            return made.GetType().Namespace == typeof(GameScene).Namespace ? Wire(made) : made;
        }
    }
}
