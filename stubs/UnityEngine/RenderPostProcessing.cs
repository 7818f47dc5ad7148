// Stand-in for the Unity engine's post-processing stack: the layer a camera carries and its anti-aliasing mode. Nothing is drawn.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing }

        public Antialiasing antialiasingMode;
    }
}
