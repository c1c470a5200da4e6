// Stand-in for UnityEngine.Animator: holds the controller (its clips sampled by whoever asks) and
// the parameters the game sets; no state machine runs, so the skeleton keeps the pose it is given.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        private Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void SetBool(string name, bool value) => m_Bools[name] = value;
        public bool GetBool(string name) => m_Bools.TryGetValue(name, out bool v) && v;
    }
}
