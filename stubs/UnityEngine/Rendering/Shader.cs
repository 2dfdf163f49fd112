// Stand-in for UnityEngine.Shader: a named shader declaring its properties, found by name; property ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        // Ids stay fixed for the life of the process, as in Unity: src caches them in static
        // fields, so this table is not cleared when the host starts a new world.
        static readonly Dictionary<string, int> Ids = new();
        static readonly object IdsLock = new();

        internal readonly HashSet<int> Properties = new();

        // Stand-in only: the game's shaders are made by the host, with the properties they declare.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (var property in properties) Properties.Add(PropertyToID(property));
        }

        public static int PropertyToID(string name)
        {
            lock (IdsLock)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            foreach (var shader in LiveOf<Shader>())
                if (shader.name == name) return shader;
            return null;
        }
    }
}
