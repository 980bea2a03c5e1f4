// Stand-in for Unity's post-processing stack (v2): effect settings with their parameters, the
// profiles that hold them, volumes and the camera's layer. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class FloatParameter
    {
        public float value;
        public bool overrideState;
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public bool enabled = true;
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter size = new FloatParameter { value = 1f };
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter intensityX = new FloatParameter { value = 1f };
        public FloatParameter intensityY = new FloatParameter { value = 1f };
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>()
            where T : PostProcessEffectSettings, new()
        {
            // A duplicate type is added here; the real profile throws when that type is already
            // present.
            var effect = new T();
            settings.Add(effect);
            return effect;
        }

        /// <summary>
        /// Gives the last effect that is a T or a subclass; the real profile returns the first
        /// whose type is exactly T.
        /// </summary>
        public bool TryGetSettings<T>(out T outSetting)
            where T : PostProcessEffectSettings
        {
            outSetting = null;
            foreach (var effect in settings)
                if (effect is T found && found != null) outSetting = found;
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public PostProcessProfile profile;
        public bool isGlobal;
        public float priority;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
    }
}
