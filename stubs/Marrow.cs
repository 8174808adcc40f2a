// Stand-in for the game's own Il2Cpp types, which can't be had here: a controller whose buttons and
// stick are set by whoever plays the game's part, and a player rig with its avatar.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class BaseController : MonoBehaviour
    {
        private bool _bButton;
        private bool _bButtonDown;
        public Vector2 ThumbStick;

        // Sets whether B is held this frame; it counts as down on the first frame it is held.
        public void SetBButton(bool held)
        {
            _bButtonDown = held && !_bButton;
            _bButton = held;
        }

        public bool GetBButtonDown() => _bButtonDown;
        public bool GetBButton() => _bButton;
        public Vector2 GetThumbStickAxis() => ThumbStick;
    }

    public class RigManager : MonoBehaviour
    {
        public Il2CppSLZ.VRMK.Avatar avatar;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
    }
}
