// Stand-in for UnityEngine.Animator: a controller's parameters and their values (no clips are played).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public partial class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;

        public int nameHash => Animator.StringToHash(name);
    }

    public partial class Animator : Behaviour
    {
        public bool applyRootMotion;
        public float speed = 1f;

        List<AnimatorControllerParameter> _parameters = new();
        // Current values by name hash; bools and triggers as 0 or 1.
        Dictionary<int, float> _values = new();

        // Stand-in only: the host gives the animator's controller a parameter, at its default value.
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            var parameter = new AnimatorControllerParameter { name = name, type = type };
            _parameters.Add(parameter);
            _values[parameter.nameHash] = 0f;
        }

        // Copies, as the controller's own list is not handed out.
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new AnimatorControllerParameter[_parameters.Count];
                for (int i = 0; i < list.Length; i++)
                {
                    var p = _parameters[i];
                    list[i] = new AnimatorControllerParameter { name = p.name, type = p.type };
                }
                return list;
            }
        }

        // FNV-1a over the name's UTF-16 code units: the same name always gives the same id.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? "")
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }

        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);

        public bool GetBool(string name) => Get(StringToHash(name), AnimatorControllerParameterType.Bool) != 0f;

        // Puts every parameter back to its default (the stand-in's parameters all start at 0 / false).
        public void Rebind()
        {
            foreach (var p in _parameters) _values[p.nameHash] = 0f;
        }

        // The stand-in has no clips, so evaluating the controller poses nothing.
        public void Update(float deltaTime)
        {
        }

        AnimatorControllerParameter Find(int id)
        {
            foreach (var p in _parameters)
                if (p.nameHash == id) return p;
            return null;
        }

        // As in Unity, a parameter that does not exist or has another type is not set (a warning).
        void Set(int id, AnimatorControllerParameterType type, float value)
        {
            var p = Find(id);
            if (p == null || p.type != type)
            {
                Console.Error.WriteLine($"[Warning] Animator {name}: parameter {id} does not exist or is not a {type}.");
                return;
            }
            _values[id] = value;
        }

        float Get(int id, AnimatorControllerParameterType type)
        {
            var p = Find(id);
            if (p == null || p.type != type) return 0f;
            return _values.TryGetValue(id, out var v) ? v : 0f;
        }
    }
}
