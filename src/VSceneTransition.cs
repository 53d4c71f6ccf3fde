/*
 * Draws a full-screen black overlay on its own screen-space canvas at sorting order 399 and fades
 * its alpha over unscaled time. The overlay blocks raycasts while it is shown. FadeOut and
 * SetBlack show it, while FadeIn and Hide leave it fully transparent and the canvas disabled. Each
 * method does nothing until Awake has run.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace VContainerFramework.Framework
{
    public class VSceneTransition : MonoBehaviour
    {
        private Canvas _canvas;
        private Image _image;
        private bool _initialized;

        private void Awake()
        {
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }

            // Canvas requires a RectTransform, so adding it gives the object the RectTransform
            // fetched below.
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 399;

            gameObject.AddComponent<GraphicRaycaster>();

            var rect = GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;

            _image = gameObject.AddComponent<Image>();
            _image.color = Color.black;
            // Starts hidden and non-blocking; raycasts are blocked only while the overlay is
            // shown.
            _image.raycastTarget = false;
            _canvas.enabled = false;
            _initialized = true;
        }

        /// <summary>
        /// Ramps alpha from 0 to 1; with duration 0.5 and a 0.1 s frame, the first step sets alpha
        /// 0.2. A duration of zero or less skips the loop and goes straight to black.
        /// </summary>
        public async Task FadeOut(float duration)
        {
            if (!_initialized)
            {
                return;
            }

            _canvas.enabled = true;
            _image.raycastTarget = true;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                _image.color = new Color(0f, 0f, 0f, Mathf.Clamp01(elapsed / duration));
                await Task.Yield();
            }

            _image.color = Color.black;
        }

        /// <summary>
        /// Does not enable the canvas, so it assumes the overlay is already shown, and it ends
        /// fully hidden.
        /// </summary>
        public async Task FadeIn(float duration)
        {
            if (!_initialized)
            {
                return;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // Mirror of FadeOut: with duration 0.5, after 0.1 s the alpha is 1 − 0.2 = 0.8.
                _image.color = new Color(0f, 0f, 0f, 1f - Mathf.Clamp01(elapsed / duration));
                await Task.Yield();
            }

            _image.color = new Color(0f, 0f, 0f, 0f);
            _image.raycastTarget = false;
            _canvas.enabled = false;
        }

        public void SetBlack()
        {
            if (!_initialized)
            {
                return;
            }

            _canvas.enabled = true;
            _image.color = Color.black;
            _image.raycastTarget = true;
        }

        /// <summary>
        /// Force the transition image to be hidden immediately. Use when leaving a scene
        /// to avoid a stray black overlay remaining visible.
        /// </summary>
        public void Hide()
        {
            if (!_initialized)
            {
                return;
            }

            _image.color = new Color(0f, 0f, 0f, 0f);
            _image.raycastTarget = false;
            _canvas.enabled = false;
        }
    }
}
