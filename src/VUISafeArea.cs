/*
 * Keeps a RectTransform's anchors fitted to Screen.safeArea. Awake applies once, and Update
 * re-applies only when the safe area differs from the one Apply last recorded. Apply turns the
 * safe rectangle's pixel corners into fractions of the screen size, so the anchors stretch the
 * element over just the safe region.
 */
using UnityEngine;

namespace VContainerFramework.Framework
{
    [RequireComponent(typeof(RectTransform))]
    public class VUISafeArea : MonoBehaviour
    {
        private RectTransform _rectTransform;
        private Rect _lastSafeArea;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            Apply();
        }

        private void Update()
        {
            if (_lastSafeArea != Screen.safeArea)
            {
                Apply();
            }
        }

        [ContextMenu("Apply SafeArea")]
        public void Apply()
        {
            Rect safeArea = Screen.safeArea;
            _lastSafeArea = safeArea;

            int screenW = Screen.width;
            int screenH = Screen.height;

            // Example: on a 1080x2340 screen with a safe area at (0, 90) sized 1080x2160, the
            // anchors become (0, 0.038) to (1, 0.962).
            Vector2 anchorMin = safeArea.position;
            Vector2 anchorMax = safeArea.position + safeArea.size;

            anchorMin.x /= screenW;
            anchorMin.y /= screenH;
            anchorMax.x /= screenW;
            anchorMax.y /= screenH;

            _rectTransform.anchorMin = anchorMin;
            _rectTransform.anchorMax = anchorMax;
        }
    }
}
