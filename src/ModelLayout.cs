/*
 * Describes the monster's parts as three parallel arrays indexed alike. Entry i gives a part's
 * name, its parent's name (an empty string for a root) and its pivot.
 */
using UnityEngine;

namespace Huissier
{
    /// The pivots of the parts, in the coordinates of the monster's object.
    internal static class ModelLayout
    {
        public const float StampFaceY = -0.4545f;
        public const float Height = 2.05f;

        public static readonly string[] Parts =
        {
            "pelvis", "torso", "head", "hat", "upperarm_l", "forearm_l", "briefcase", "upperarm_r",
            "forearm_r", "thigh_l", "shin_l", "foot_l", "thigh_r", "shin_r", "foot_r", "seal"
        };

        /// <summary>
        /// Every parent is listed earlier in Parts than its child, so walking the arrays in order
        /// meets each parent first; pelvis and seal have no parent.
        /// </summary>
        public static readonly string[] Parents =
        {
            "", "pelvis", "torso", "head", "torso", "upperarm_l", "forearm_l", "torso",
            "upperarm_r", "pelvis", "thigh_l", "shin_l", "pelvis", "thigh_r", "shin_r", ""
        };

        /// <summary>
        /// Left and right parts mirror each other on x, e.g. upperarm_l at -0.203 and upperarm_r at
        /// 0.203.
        /// </summary>
        public static readonly Vector3[] Pivots =
        {
            new Vector3(0.000f, 0.985f, 0f),
            new Vector3(0.000f, 1.040f, 0f),
            new Vector3(0.000f, 1.660f, 0f),
            new Vector3(0.000f, 1.925f, 0.010f),
            new Vector3(-0.203f, 1.552f, 0f),
            new Vector3(-0.212f, 1.222f, 0f),
            new Vector3(-0.216f, 0.867f, 0f),
            new Vector3(0.203f, 1.552f, 0f),
            new Vector3(0.212f, 1.222f, 0f),
            new Vector3(-0.095f, 0.985f, 0f),
            new Vector3(-0.095f, 0.545f, 0f),
            new Vector3(-0.095f, 0.085f, 0f),
            new Vector3(0.095f, 0.985f, 0f),
            new Vector3(0.095f, 0.545f, 0f),
            new Vector3(0.095f, 0.085f, 0f),
            new Vector3(0f, 0f, 0f)
        };
    }
}
