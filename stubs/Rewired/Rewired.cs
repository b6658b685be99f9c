// Stand-in for the gamepad input plug-in: one player whose buttons the host presses by name.
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerList players = new PlayerList();
    }

    public class PlayerList
    {
        readonly Player player = new Player();
        public Player GetPlayer(int playerId) => player;
    }

    public class Player
    {
        /// <summary>Host side: the button is down in the next frame only.</summary>
        public void Press(string actionName) => Input.buttons[actionName] = Time.frameCount + 1;

        public bool GetButtonDown(string actionName)
            => Input.buttons.TryGetValue(actionName, out int frame) && frame == Time.frameCount;
    }
}
