/*
 * Asset holding male and female animator controllers and choosing one from a numeric sex value.
 */
using UnityEngine;

namespace Humans
{
    [CreateAssetMenu(menuName = "Humans/Clip Library")]
    public class HumanClipLibrary : ScriptableObject
    {
        public string title;
        public RuntimeAnimatorController male;
        public RuntimeAnimatorController female;
        public string[] states = System.Array.Empty<string>();
        public RuntimeAnimatorController For(float sex)
        {
            // A negative or NaN value prefers female, any other value male; each falls back to the
            // other controller if unset.
            if (!(sex >= 0f)) return female != null ? female : male;
            return male != null ? male : female;
        }
    }
}
