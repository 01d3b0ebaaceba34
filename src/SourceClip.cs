using UnityEngine;

namespace LethalFazbear
{
    /// Baked animation for one model, in joint space.
    internal class SourceClip
    {
        public string name;
        public float fps;
        public int frames;
        public Vector3[][] pos;
        public Quaternion[][] rot;

        /// <summary>
        /// Frames are sample points, so the length covers frames minus one intervals; an fps below
        /// 1 counts as 1. For 31 frames at 30 fps the length is 1 s.
        /// </summary>
        public float Length => frames <= 1 ? 0f : (frames - 1) / Mathf.Max(1f, fps);
    }
}
