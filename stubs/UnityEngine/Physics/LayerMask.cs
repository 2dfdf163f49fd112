// Stand-in for UnityEngine.LayerMask: layer bits over a fixed table of Unity's and the game's layer names.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        /// <summary>
        /// Unity reads layer names from the project's settings, while this stub knows only these
        /// names, so any other name gives -1 from NameToLayer and adds no bit in GetMask.
        /// </summary>
        static readonly Dictionary<int, string> Names = new()
        {
            [0] = "Default",
            [1] = "TransparentFX",
            [2] = "Ignore Raycast",
            [4] = "Water",
            [5] = "UI",
            [8] = "Player",
            [9] = "PhysGrabObject",
            [10] = "PhysGrabObjectCart",
            [11] = "PhysGrabObjectHinge",
            [12] = "PlayerOnlyCollision",
            [13] = "Triggers",
        };

        int _mask;

        public int value => _mask;

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

        // Names not in the table add no bit.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static int NameToLayer(string layerName)
        {
            foreach (var pair in Names)
                if (pair.Value == layerName) return pair.Key;
            return -1;
        }
    }
}
