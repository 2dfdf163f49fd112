// Stand-in for UnityEngine.Animator: a controller's parameters (nothing reads their values, so none are kept; no clips are played).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Bool = 4,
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

        // Stand-in only: the host gives the animator's controller a parameter.
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            _parameters.Add(new AnimatorControllerParameter { name = name, type = type });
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

        // As in Unity, a parameter that does not exist or has another type is not set (a warning).
        public void SetBool(int id, bool value)
        {
            var p = Find(id);
            if (p == null || p.type != AnimatorControllerParameterType.Bool)
                Console.Error.WriteLine($"[Warning] Animator {name}: parameter {id} does not exist or is not a Bool.");
        }

        // No values are kept, so there is nothing to put back.
        public void Rebind()
        {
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
    }
}
