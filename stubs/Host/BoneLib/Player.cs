// Stand-in for BoneLib.Player (the player rig's parts) — BoneLib is not on this machine.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The host places the rig: sets the controllers, hands and head.</summary>
    public static class Player
    {
        public static BaseController LeftController, RightController;
        public static Hand LeftHand, RightHand;
        public static Transform Head;

        static Player() => StandIn.Host.Resetting += () => { LeftController = RightController = null; LeftHand = RightHand = null; Head = null; };
    }
}
