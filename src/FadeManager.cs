using UnityEngine.SceneManagement;

namespace Syrilia.PelteVio
{
    public static class FadeManager
    {
        /// <summary>
        /// Opens the scene. There is no fade screen, so loading the scene is all it does.
        /// </summary>
        public static void FadeOut(string sceneName)
        {
            SceneManager.LoadScene(sceneName);
        }
    }
}
