using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SpectatorMod
{
    public partial class SpectatorModMain
    {
        /// <summary>
        /// Rebuilds the list from every rig in the scene but the local player's own; a rig with no
        /// avatar, animator or head bone can't be watched and is left out.
        /// </summary>
        private void RefreshPlayers()
        {
            _players.Clear();
            foreach (RigManager rig in Object.FindObjectsOfType<RigManager>())
            {
                if (rig == Player.RigManager || rig.avatar == null || rig.avatar.animator == null) continue;
                Transform head = rig.avatar.animator.GetBoneTransform(HumanBodyBones.Head);
                if (head == null) continue;
                _players.Add(new TrackedPlayer { HeadBone = head, Name = rig.gameObject.name });
            }
        }

        private void UpdateCameraPosition()
        {
            if (_specCamera == null || _currentPlayer == null || _currentPlayer.HeadBone == null) return;

            // The camera sits HeadForward ahead of the head bone and HeadUp above it, turned as the head is.
            Transform head = _currentPlayer.HeadBone;
            _specCamera.transform.position = head.position + head.forward * PrefHeadForward.Value + head.up * PrefHeadUp.Value;
            _specCamera.transform.rotation = head.rotation;
        }
    }
}
