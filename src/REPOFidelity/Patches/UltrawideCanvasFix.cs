using UnityEngine;
using UnityEngine.UI;

namespace REPOFidelity.Patches
{
    // ----------------------------------------------------------------------
    //  3D VIEW UNDERLAY
    // ----------------------------------------------------------------------
    // On a screen that is not 16:9 the game shows its 16:9 world texture
    // stretched to the screen. The underlay gives the world texture the
    // screen's aspect (the cameras follow their target, see
    // GameCameraAspectGuard) and lets the image showing it fill the screen
    // behind the 16:9 HUD canvas. Everything is put back as authored when the
    // fix is not wanted.
    internal static class UltrawideCanvasFix
    {
        private const float Aspect16x9 = 16f / 9f;

        /// <summary>The tolerance the ultrawide files use around 16:9.</summary>
        private const float AspectTolerance = 0.01f;

        private static RenderTexture _texture;
        private static int _authoredWidth;
        private static int _authoredHeight;

        private static RawImage _image;
        private static Vector2 _authoredAnchorMin;
        private static Vector2 _authoredAnchorMax;
        private static Vector2 _authoredPosition;
        private static Vector2 _authoredSize;

        /// <summary>Whether the underlay is in place.</summary>
        internal static bool UnderlayActive { get; private set; }

        /// <summary>True when the screen's aspect differs from 16:9 by more than 0.01.</summary>
        internal static bool RequiresAspectFix() =>
            Screen.height > 0 && Mathf.Abs((float)Screen.width / Screen.height - Aspect16x9) > AspectTolerance;

        /// <summary>
        /// Puts the underlay in place while the module, the UI fix and a non-16:9 screen call for it
        /// and neither VR nor compare mode is on; otherwise puts the authored state back. When the
        /// game's world texture does not exist yet the underlay stays off, and the resolution watcher
        /// calls again.
        /// </summary>
        internal static void RefreshAll()
        {
            bool wanted = Settings.ModEnabled && Settings.UltrawideUiFix && RequiresAspectFix()
                && !VRCompat.Active && !UltrawideCompareResolution.IsCompareActive;
            RenderTextureMain main = RenderTextureMain.instance;
            if (!wanted)
            {
                Restore(main);
                return;
            }
            RenderTexture texture = main != null ? main.renderTexture : null;
            if (texture == null)
            {
                UnderlayActive = false;
                return;
            }
            Apply(main, texture);
        }

        private static void Apply(RenderTextureMain main, RenderTexture texture)
        {
            // A new texture (a new level, or the first call) is recorded at its authored size once,
            // so later refreshes size from the authored values, never from our own.
            if (_texture != texture)
            {
                _texture = texture;
                _authoredWidth = Mathf.Max(1, texture.width);
                _authoredHeight = Mathf.Max(1, texture.height);
            }

            // The authored pixel height is kept on wider screens and the width on narrower ones.
            // Example: 640x360 on 2560x1080 becomes 853x360.
            float aspect = (float)Screen.width / Screen.height;
            int width, height;
            if (aspect >= (float)_authoredWidth / _authoredHeight)
            {
                height = _authoredHeight;
                width = Mathf.Max(1, Mathf.RoundToInt(_authoredHeight * aspect));
            }
            else
            {
                width = _authoredWidth;
                height = Mathf.Max(1, Mathf.RoundToInt(_authoredWidth / aspect));
            }
            Resize(main, texture, width, height);

            RawImage image = FindImage(main, texture);
            if (image != null && image != _image)
            {
                RestoreImage();
                _image = image;
                RectTransform rect = image.rectTransform;
                _authoredAnchorMin = rect.anchorMin;
                _authoredAnchorMax = rect.anchorMax;
                _authoredPosition = rect.anchoredPosition;
                _authoredSize = rect.sizeDelta;
            }
            if (_image != null)
            {
                // Anchored to the parent's corners with no offsets, the image fills its canvas.
                RectTransform rect = _image.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = Vector2.zero;
            }

            if (!UnderlayActive)
                Plugin.Log.LogInfo($"[ultrawide] underlay on: world texture {width}x{height} for {Screen.width}x{Screen.height}");
            UnderlayActive = true;
        }

        private static void Restore(RenderTextureMain main)
        {
            // A destroyed texture compares equal to null and needs nothing back.
            if (_texture != null)
                Resize(main, _texture, _authoredWidth, _authoredHeight);
            RestoreImage();
            _texture = null;
            if (UnderlayActive)
                Plugin.Log.LogInfo("[ultrawide] underlay off: authored view restored");
            UnderlayActive = false;
        }

        private static void RestoreImage()
        {
            if (_image != null)
            {
                RectTransform rect = _image.rectTransform;
                rect.anchorMin = _authoredAnchorMin;
                rect.anchorMax = _authoredAnchorMax;
                rect.anchoredPosition = _authoredPosition;
                rect.sizeDelta = _authoredSize;
            }
            _image = null;
        }

        /// <summary>
        /// The image showing the world texture: looked for under RenderTextureMain first, then in the
        /// whole scene.
        /// </summary>
        private static RawImage FindImage(RenderTextureMain main, RenderTexture texture)
        {
            if (_image != null && _image.texture == texture) return _image;
            if (main != null)
            {
                foreach (RawImage image in main.GetComponentsInChildren<RawImage>(true))
                    if (image.texture == texture) return image;
            }
            foreach (RawImage image in Object.FindObjectsOfType<RawImage>())
                if (image.texture == texture) return image;
            return null;
        }

        private static void Resize(RenderTextureMain main, RenderTexture texture, int width, int height)
        {
            if (texture.width == width && texture.height == height) return;
            // The cameras drawing into the texture are unbound while it is released and resized, and
            // bound again once it exists at the new size.
            Camera[] cameras = main != null && main.cameras != null ? main.cameras : new Camera[0];
            bool[] bound = new bool[cameras.Length];
            for (int i = 0; i < cameras.Length; i++)
            {
                if (cameras[i] != null && cameras[i].targetTexture == texture)
                {
                    bound[i] = true;
                    cameras[i].targetTexture = null;
                }
            }
            bool created = texture.IsCreated();
            texture.Release();
            texture.width = width;
            texture.height = height;
            if (created) texture.Create();
            for (int i = 0; i < cameras.Length; i++)
                if (bound[i]) cameras[i].targetTexture = texture;
        }
    }
}
