/*
 * Shared enums and a small struct naming characters, eye display modes, network event records and
 * animation poses.
 */
using UnityEngine;

namespace LethalFazbear
{
    internal enum CharacterId
    {
        Freddy = 0,
        Bonnie = 1,
        Chica = 2,
        Foxy = 3,
        YellowBear = 4,
        Springtrap = 5,
    }

    internal enum EyeMode
    {
        Normal = 0,
        Hollow = 1,
        Glow = 2,
        Off = 3,
        Bloody = 4,
    }

    internal struct NetEvent
    {
        public NetKind kind;
        public ulong enemy;
        public int player;
        public Vector3 pos;
        public float yaw;
        public byte sound;
    }

    /// <summary>
    /// Members start at 1, so a default NetEvent's kind of 0 matches no named member.
    /// </summary>
    internal enum NetKind : byte
    {
        Jumpscare = 1,
        GoldenAppear = 2,
        GoldenDismiss = 3,
        Sound = 4,
        OfficeDoor = 5,
        Lift = 6,
    }

    /// <summary>
    /// LeanCorner shares Perform's value, so comparisons between poses can't tell the two apart.
    /// </summary>
    internal enum Pose
    {
        Stand = 0,
        Perform = 1,
        Slumped = 2,
        Peek = 3,
        Crouch = 4,
        Lunge = 5,
        Offline = 6,
        Hide = 7,
        LeanCorner = Perform,   // the stage and kitchen pose: one pose under two names
    }
}
