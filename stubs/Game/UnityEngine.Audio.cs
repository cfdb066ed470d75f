// Stand-in for the engine's audio and animation (UnityEngine: AudioSource, AudioListener, Animator). No sound is
// made and no clip is sampled: sources keep their flags, the listener its volume, animators their current state.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public bool mute, ignoreListenerVolume, loop;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        // Stand-in: whether it would be heard now (playing, not muted, and the listener volume does not silence it).
        public bool Audible => isPlaying && isActiveAndEnabled && !mute && volume > 0f && (ignoreListenerVolume || AudioListener.volume > 0f);
    }

    public class AudioListener : Behaviour
    {
        static float level = 1f;
        static AudioListener() { Engine.Resetting += () => level = 1f; }
        public static float volume { get => level; set => level = value; }
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public struct AnimatorStateInfo
    {
        readonly string name;
        internal AnimatorStateInfo(string name) { this.name = name; }
        public bool IsName(string name) => this.name != null && (name == this.name || name == "Base Layer." + this.name);
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public float speed = 1f;
        // Stand-in state of layer 0: the state it is in (or fading into), the one it fades from, and when the fade ends.
        public string State = "Idle";
        string from;
        float transitionEnd = -1f;

        public void Play(string stateName) { State = stateName; transitionEnd = -1f; }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration)
        {
            from = IsInTransition(0) ? from : State;
            State = stateName;
            transitionEnd = Time.time + fixedTransitionDuration;
        }
        public bool IsInTransition(int layerIndex) => layerIndex == 0 && Time.time < transitionEnd;
        // During a fade the current state is still the one being left, as in the engine.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(layerIndex != 0 ? null : IsInTransition(0) ? from : State);
    }
}
