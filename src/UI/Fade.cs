using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BiomePicker.UI
{
    // A full-screen black curtain above everything (sorting 30000: the loading splash under it,
    // the scene content behind it), for dissolving between two campfire rounds instead of a
    // hard cut.
    internal sealed class Fade : MonoBehaviour
    {
        /// <summary>
        /// One curtain per process: created lazily and kept across scene loads, so a fade started
        /// before a load still covers its end.
        /// </summary>
        private static Fade _instance;
        private CanvasGroup _group;

        private static Fade Get()
        {
            // Unity's null check also catches a destroyed object, so a curtain torn down is
            // rebuilt.
            if (_instance != null) return _instance;

            var go = new GameObject("BiomePicker Fade");
            // Without this a scene load would destroy the curtain mid-fade and the next Get would
            // build a fresh, transparent one.
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            // 30000 sits above the load bar's 29000, so black covers the bar as well.
            canvas.sortingOrder = 30000;

            _instance = go.AddComponent<Fade>();
            _instance._group = go.AddComponent<CanvasGroup>();
            _instance._group.alpha = 0f;
            // Even at full black the curtain lets clicks through to the UI below.
            _instance._group.blocksRaycasts = false;

            var back = new GameObject("Black").AddComponent<Image>();
            back.transform.SetParent(go.transform, false);
            back.color = Color.black;
            back.raycastTarget = false;
            var rt = back.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return _instance;
        }

        // Ramp the curtain to `alpha` in `seconds` (unscaled: the stepper runs at 3x).
        public static IEnumerator To(float alpha, float seconds)
        {
            var f = Get();
            // Starts from the current alpha, so a ramp interrupted midway continues without a
            // jump.
            float from = f._group.alpha;
            // With seconds at 0 or less the loop never runs and alpha is set at once, avoiding a
            // division by zero.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                f._group.alpha = Mathf.Lerp(from, alpha, t / seconds);
                yield return null;
            }
            // The last frame's t stays below seconds, so the exact target is set here.
            f._group.alpha = alpha;
        }

        // Lift the curtain (and don't leave a black screen behind, e.g. around the death credits).
        public static void Clear()
        {
            if (_instance != null) _instance._group.alpha = 0f;
        }
    }
}
