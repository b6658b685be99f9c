using System.Text.RegularExpressions;
using UnityEngine;

namespace Syrilia.PelteVio
{
    /// <summary>
    /// Keeps the chosen stage and the game's switches across scene loads, and starts the game:
    /// the master is loaded, then GameScene opens.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        public static GameManager instance;

        public string StageName = "Stage1";
        public bool ShowDebugType = false;
        public bool PlayVoice = true;

        void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        void Start()
        {
            DataManager.instance.GetCommonMasterData(() =>
            {
                FadeManager.FadeOut("GameScene");
            }, (error) =>
            {
                CommonUtils.Log(error);
            });
        }

        /// <summary>
        /// The master's size tags are written for a base size of 100; each is scaled to the given
        /// base, so 60 becomes 54 at 90.
        /// </summary>
        public static string replaceFontSize(string text, int size)
        {
            return Regex.Replace(text, @"<size=(\d+)>", m => "<size=" + (int.Parse(m.Groups[1].Value) * size / 100) + ">");
        }
    }
}
