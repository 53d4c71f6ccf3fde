/*
 * Drives the open and close lifecycle of a UI screen. VUISystem calls InternalOpen, InternalClose
 * or InternalCloseAsync, which set IsActive, run the subclass hooks, and then either start a fade
 * or slide coroutine or finish at once. FinishOpen and FinishClose are the single end points: they
 * settle the CanvasGroup, clear the coroutine handle and raise OnOpened or OnClosed. An async
 * close shares one TaskCompletionSource, which resolves true on a normal close and false when
 * OnDisable or OnDestroy end the screen first. Those Unity callbacks also report back to the
 * owning VUISystem, so its model matches the hierarchy.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace VContainerFramework.Framework
{
    public abstract class VUIBase : MonoBehaviour
    {
        [SerializeField] private string _uiId;
        /// <summary>
        /// Chooses the open and close motion; any value outside the four slide cases falls back to
        /// a fade.
        /// </summary>
        [SerializeField] private AnimationType _animationType;
        [SerializeField] private bool _useAnimation = true;
        /// <summary>
        /// Durations are seconds of unscaled time, so transitions still play while Time.timeScale
        /// is 0.
        /// </summary>
        [SerializeField] private float _openAnimDuration = 0.3f;
        [SerializeField] private float _closeAnimDuration = 0.2f;
        /// <summary>
        /// Maps normalized elapsed time to interpolation progress for both alpha and slide; the
        /// default eases in and out from 0 to 1.
        /// </summary>
        [SerializeField] private AnimationCurve _animCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        private Canvas _canvas;
        private CanvasGroup _canvasGroup;
        private RectTransform _rectTransform;
        private Coroutine _animCoroutine;
        /// <summary>
        /// Anchored position captured when an animated open starts; the animated close moves the
        /// window back here once it is hidden.
        /// </summary>
        private Vector2 _restingPosition;
        private VUISafeArea _safeArea;

        public event Action OnOpened;
        public event Action OnClosed;

        // A screen can only be closing once at a time -- further closes while
        // a transition is in flight attach to the same source instead of
        // opening another -- so one source per live instance is enough.
        private TaskCompletionSource<bool> _closeCompletion;

        public VUIType UIType { get; internal set; }
        public string UIId => _uiId;
        public bool IsActive { get; private set; }
        /// <summary>
        /// True while a coroutine handle is held; FinishOpen, FinishClose and each stop path clear
        /// it.
        /// </summary>
        public bool IsAnimating => _animCoroutine != null;
        public IVUISystem ParentUISystem { get; set; }

        #region Unity

        protected virtual void Awake()
        {
            // Each lookup yields null if the component is absent. CanvasGroup and VUISafeArea are
            // null-checked before use, and without a CanvasGroup both animations finish at once.
            _canvas = GetComponent<Canvas>();
            _canvasGroup = GetComponent<CanvasGroup>();
            _rectTransform = GetComponent<RectTransform>();
            _safeArea = GetComponent<VUISafeArea>();
        }

        protected virtual void OnDestroy()
        {
            // Captured before IsActive is cleared, so OnClosed fires only for a screen that was
            // still open when destroyed. A pending async close resolves false rather than true.
            bool wasActive = IsActive;
            IsActive = false;

            TaskCompletionSource<bool> completion = _closeCompletion;
            _closeCompletion = null;
            completion?.TrySetResult(false);

            if (wasActive)
            {
                InvokeSafely(OnClosed, "OnClosed");
            }

            // Only the concrete VUISystem is told, with false where OnDisable passes true.
            if (ParentUISystem is VUISystem system)
            {
                system.HandleExternalLifecycleEnd(this, false);
            }
        }

        protected virtual void OnDisable()
        {
            // A deactivated GameObject stops its coroutine mid-flight, which
            // would otherwise leave the screen half-transitioned. Finish the
            // transition immediately so the system's model stays consistent
            // with the scene hierarchy.
            if (!IsActive)
            {
                // FinishClose clears IsActive before calling SetActive(false), so the OnDisable
                // that deactivation triggers stops here and does not treat it as an interrupted
                // close.
                return;
            }

            if (_animCoroutine != null)
            {
                StopCoroutine(_animCoroutine);
                _animCoroutine = null;
            }

            IsActive = false;

            TaskCompletionSource<bool> completion = _closeCompletion;
            _closeCompletion = null;
            // A close cut short by deactivation resolves the awaiting task with false.
            completion?.TrySetResult(false);

            InvokeSafely(OnClosed, "OnClosed");

            if (ParentUISystem is VUISystem system)
            {
                system.HandleExternalLifecycleEnd(this, destroyInactiveObject: true);
            }
        }

        #endregion

        #region Internal API (called by VUISystem)

        internal void InternalOpen(VUIParam param)
        {
            // An open of an already active screen is ignored, so OnInitialize runs once per open.
            if (IsActive)
            {
                return;
            }

            // Activation comes first because Unity will not start a coroutine on an inactive
            // GameObject.
            gameObject.SetActive(true);
            IsActive = true;

            OnInitialize(param);
            // OnInitialize runs before the safe-area anchors and the entry animation. The
            // animation then reads the resulting anchored position as its resting point.
            _safeArea?.Apply();

            if (_useAnimation)
            {
                _animCoroutine = StartCoroutine(PlayOpenAnimation());
            }
            else
            {
                FinishOpen();
            }
        }

        internal void InternalClose(bool immediate)
        {
            if (!IsActive)
            {
                return;
            }

            // OnClose runs before any in-flight animation is stopped. Stopping an open animation
            // here means FinishOpen never runs, so OnOpened is not raised for that open.
            OnClose();

            if (_animCoroutine != null)
            {
                StopCoroutine(_animCoroutine);
                _animCoroutine = null;
            }

            // When the close is immediate or animations are off, FinishClose runs synchronously,
            // so a close started through InternalCloseAsync resolves before that call returns.
            if (_useAnimation && !immediate)
            {
                _animCoroutine = StartCoroutine(PlayCloseAnimation());
            }
            else
            {
                FinishClose();
            }
        }

        internal Task InternalCloseAsync(bool immediate)
        {
            if (!IsActive)
            {
                return Task.CompletedTask;
            }

            // A close is already in flight, so callers share its task. An immediate request cuts
            // the animation and finishes now, which resolves that shared task with true.
            if (_closeCompletion != null)
            {
                Task pending = _closeCompletion.Task;
                if (immediate)
                {
                    if (_animCoroutine != null)
                    {
                        StopCoroutine(_animCoroutine);
                        _animCoroutine = null;
                    }
                    FinishClose();
                }
                return pending;
            }

            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // FinishClose before OnClosed is raised.
            _closeCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The task is taken before InternalClose because a synchronous FinishClose clears
            // _closeCompletion.
            Task result = _closeCompletion.Task;

            try
            {
                InternalClose(immediate);
            }
            catch (Exception ex)
            {
                // If OnClose or another synchronous step throws, the task faults and the source is
                // cleared, so a later close can create a fresh one.
                TaskCompletionSource<bool> failed = _closeCompletion;
                _closeCompletion = null;
                failed.TrySetException(ex);
                return result;
            }

            return result;
        }

        #endregion

        #region Lifecycle Hooks

        protected virtual void OnInitialize(VUIParam param) { }
        protected virtual void OnOpen() { }
        protected virtual void OnClose() { }
        public virtual void Refresh() { }

        public virtual bool OnBack() => true;

        public virtual void OnPoolGet() { }

        public virtual void OnPoolRelease() { }

        #endregion

        #region Internal Implementation

        /// <summary>
        /// Forces the fully shown state, so a skipped animation cannot leave alpha at 0 or input
        /// blocked. OnOpen runs before the OnOpened subscribers.
        /// </summary>
        private void FinishOpen()
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
            }

            _animCoroutine = null;
            OnOpen();
            InvokeSafely(OnOpened, "OnOpened");
        }

        private void FinishClose()
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }

            _animCoroutine = null;
            // IsActive must be false before SetActive(false), because deactivation calls
            // OnDisable.
            IsActive = false;

            gameObject.SetActive(false);

            // Resolved after deactivation, so awaiting code sees the screen hidden and inactive.
            TaskCompletionSource<bool> completion = _closeCompletion;
            _closeCompletion = null;
            completion?.TrySetResult(true);

            InvokeSafely(OnClosed, "OnClosed");
        }

        // A throwing subscriber must not silently break notification of the others.
        private static void InvokeSafely(Action handlers, string eventName)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Debug.LogError($"VUIBase: {eventName} subscriber failed: {ex}");
                }
            }
        }

        private IEnumerator PlayOpenAnimation()
        {
            // Without a CanvasGroup there is nothing to fade, so the screen opens at once, even
            // for slide types.
            if (_canvasGroup == null)
            {
                FinishOpen();
                yield break;
            }

            // Input stays blocked until FinishOpen, so the screen cannot be clicked
            // mid-transition.
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            Vector2 startPos = _restingPosition = _rectTransform.anchoredPosition;

            switch (_animationType)
            {
                case AnimationType.Fade:
                    yield return AnimateAlpha(0f, 1f, _openAnimDuration);
                    break;

                case AnimationType.SlideFromLeft:
                    _rectTransform.anchoredPosition = new Vector2(-Screen.width, startPos.y);
                    yield return AnimateSlide(new Vector2(-Screen.width, startPos.y), startPos, _openAnimDuration);
                    break;

                case AnimationType.SlideFromRight:
                    // Example: a window resting at (0, 50) on a 1920-wide screen starts at (1920,
                    // 50) and eases back to (0, 50) while alpha rises.
                    _rectTransform.anchoredPosition = new Vector2(Screen.width, startPos.y);
                    yield return AnimateSlide(new Vector2(Screen.width, startPos.y), startPos, _openAnimDuration);
                    break;

                case AnimationType.SlideFromTop:
                    _rectTransform.anchoredPosition = new Vector2(startPos.x, Screen.height);
                    yield return AnimateSlide(new Vector2(startPos.x, Screen.height), startPos, _openAnimDuration);
                    break;

                case AnimationType.SlideFromBottom:
                    _rectTransform.anchoredPosition = new Vector2(startPos.x, -Screen.height);
                    yield return AnimateSlide(new Vector2(startPos.x, -Screen.height), startPos, _openAnimDuration);
                    break;

                default:
                    yield return AnimateAlpha(0f, 1f, _openAnimDuration);
                    break;
            }

            FinishOpen();
        }

        private IEnumerator PlayCloseAnimation()
        {
            if (_canvasGroup == null)
            {
                FinishClose();
                yield break;
            }

            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            // Alpha starts from its current value, so a close that interrupts a half-finished fade
            // continues from there instead of jumping to 1.
            float startAlpha = _canvasGroup.alpha;
            Vector2 startPos = _rectTransform.anchoredPosition;

            switch (_animationType)
            {
                case AnimationType.Fade:
                    yield return AnimateAlpha(startAlpha, 0f, _closeAnimDuration);
                    break;

                case AnimationType.SlideFromLeft:
                case AnimationType.SlideFromRight:
                    // The exit direction comes from the sign of the current position, not the
                    // animation type. At x = 300 the window leaves toward Screen.width; at x = 0
                    // it leaves toward -Screen.width.
                    yield return AnimateSlide(startPos, new Vector2(startPos.x > 0 ? Screen.width : -Screen.width, startPos.y), _closeAnimDuration, fadeOut: true);
                    break;

                case AnimationType.SlideFromTop:
                case AnimationType.SlideFromBottom:
                    yield return AnimateSlide(startPos, new Vector2(startPos.x, startPos.y > 0 ? Screen.height : -Screen.height), _closeAnimDuration, fadeOut: true);
                    break;

                default:
                    yield return AnimateAlpha(startAlpha, 0f, _closeAnimDuration);
                    break;
            }

            // Hidden now, the window goes back to the resting position its open captured, so a
            // pooled one reopens on screen.
            _rectTransform.anchoredPosition = _restingPosition;
            FinishClose();
        }

        /// <summary>
        /// Example: a duration of 0.3 with 0.1 s frames gives progress 0.33, 0.67 and 1.0 before
        /// the loop ends. A zero duration skips the loop and writes the final alpha directly.
        /// </summary>
        private IEnumerator AnimateAlpha(float from, float to, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = _animCurve.Evaluate(elapsed / duration);
                _canvasGroup.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }
            // Progress can pass 1 on the last frame, so the exact end value is written after the
            // loop.
            _canvasGroup.alpha = to;
        }

        /// <summary>
        /// Moves between two anchored positions on the same curve and, when a CanvasGroup exists,
        /// drives alpha along with the motion. The end position and alpha are set exactly after the
        /// loop.
        /// </summary>
        private IEnumerator AnimateSlide(Vector2 from, Vector2 to, float duration, bool fadeOut = false)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = _animCurve.Evaluate(elapsed / duration);
                _rectTransform.anchoredPosition = Vector2.Lerp(from, to, t);

                if (_canvasGroup != null)
                {
                    // Alpha follows the curve value: it rises toward 1 on a slide-in and falls
                    // toward 0 on a slide-out.
                    _canvasGroup.alpha = fadeOut ? 1f - t : t;
                }

                yield return null;
            }
            _rectTransform.anchoredPosition = to;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = fadeOut ? 0f : 1f;
            }
        }

        #endregion

        #region Helper Properties

        /// <summary>
        /// Expose the components cached in Awake; each is null if the GameObject lacks it.
        /// </summary>
        protected Canvas Canvas => _canvas;
        protected CanvasGroup CanvasGroup => _canvasGroup;
        protected RectTransform CachedRectTransform => _rectTransform;
        #endregion
    }
}
