using BiomePicker.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.ProceduralImage;

namespace BiomePicker.UI
{
    // Overlays the game's loading splash (Canvas 3000) with a progress bar and a label: the
    // bar shows that a long load is still working. One canvas above the splash for the whole
    // switch, fed by LoadProgress; the bar never moves back.
    internal sealed class LoadBar : MonoBehaviour
    {
        /// <summary>
        /// Built once on first Show and kept across scene loads; later Shows only reset it.
        /// </summary>
        private static LoadBar _instance;
        private CanvasGroup _group;
        private RectTransform _fill;
        private TextMeshProUGUI _label;
        private float _shown;

        public static void Show()
        {
            if (_instance == null) Build();
            // Each Show starts the bar from empty, even if a previous fade-out had not finished.
            _instance._shown = 0f;
            _instance._group.alpha = 1f;
            _instance.enabled = true;
        }

        private static void Build()
        {
            var go = new GameObject("BiomePicker LoadBar");
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            // Between the splash and the curtain, so a fade to black also hides the bar.
            canvas.sortingOrder = 29000; // above the splash (3000), under the fade (30000)
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 blends width and height scaling, so the 720-unit frame keeps its proportion on
            // non-16:9 screens.
            scaler.matchWidthOrHeight = 0.5f;

            _instance = go.AddComponent<LoadBar>();
            _instance._group = go.AddComponent<CanvasGroup>();
            _instance._group.blocksRaycasts = false;

            // Centred near the bottom of the screen: a thin rounded track with its fill, and
            // the label above it.
            var frame = new GameObject("Frame", typeof(RectTransform));
            frame.transform.SetParent(go.transform, false);
            var rt = (RectTransform)frame.transform;
            // Anchored to the bottom centre with a bottom pivot: the frame's lower edge sits 70
            // units above the screen bottom whatever the resolution.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 70f);
            rt.sizeDelta = new Vector2(720f, 64f);

            var track = new GameObject("Track", typeof(RectTransform));
            track.transform.SetParent(frame.transform, false);
            var tr = (RectTransform)track.transform;
            tr.anchorMin = new Vector2(0f, 0f);
            tr.anchorMax = new Vector2(1f, 0f);
            tr.pivot = new Vector2(0.5f, 0f);
            tr.sizeDelta = new Vector2(0f, 12f);

            Rounded(track, new Color(0f, 0f, 0f, 0.45f), 6f);

            var fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(track.transform, false);
            _instance._fill = (RectTransform)fill.transform;
            _instance._fill.anchorMin = Vector2.zero;
            // The fill's width comes only from anchorMax.x, which Update sets to the progress; x 0
            // means an empty bar.
            _instance._fill.anchorMax = new Vector2(0f, 1f);
            _instance._fill.pivot = new Vector2(0f, 0.5f);
            _instance._fill.offsetMin = _instance._fill.offsetMax = Vector2.zero;

            Rounded(fill, new Color(0.98f, 0.92f, 0.78f, 0.95f), 6f);

            var text = new GameObject("Label", typeof(RectTransform));
            text.transform.SetParent(frame.transform, false);
            var lr = (RectTransform)text.transform;
            lr.anchorMin = new Vector2(0f, 0f);
            lr.anchorMax = new Vector2(1f, 1f);
            // The label starts 20 units up, clearing the 12-unit track below it.
            lr.offsetMin = new Vector2(0f, 20f);
            lr.offsetMax = Vector2.zero;
            _instance._label = text.AddComponent<TextMeshProUGUI>();
            var font = GameFont();
            if (font != null) _instance._label.font = font;
            _instance._label.fontSize  = 26f;
            _instance._label.color     = new Color(0.98f, 0.95f, 0.88f, 1f);
            _instance._label.alignment = TextAlignmentOptions.Bottom;
            _instance._label.textWrappingMode = TextWrappingModes.NoWrap;
            _instance._label.raycastTarget = false;
        }

        // Main's TMP labels all share the game's dark serif; non-LiberationSans means not the
        // TMP default font.
        private static TMP_FontAsset GameFont()
        {
            // Returns the first qualifying font found, so the choice depends on which TMP texts
            // are loaded at build time; null keeps TMP's default.
            foreach (var text in Resources.FindObjectsOfTypeAll<TMP_Text>())
                if (text != null && text.font != null && text.font.name.IndexOf("LiberationSans", System.StringComparison.OrdinalIgnoreCase) < 0)
                    return text.font;
            return null;
        }

        private static void Rounded(GameObject go, Color color, float radius)
        {
            var image = go.AddComponent<ProceduralImage>();
            image.ModifierType = typeof(UniformModifier);
            var modifier = go.GetComponent<UniformModifier>();
            // Only when ProceduralImage has added the modifier on its own; otherwise the image
            // stays square-cornered.
            if (modifier != null) modifier.Radius = radius;
            image.color = color;
            image.raycastTarget = false;
        }

        // Reads LoadProgress. The label shows '<stage>  <percent>%'. The bar follows the
        // progress, easing up, never back. When the load ends, the bar runs full and fades out.
        private void Update()
        {
            if (!LoadProgress.Shown)
            {
                // Nothing loading: fill the bar, fade out, then stop updating.
                _shown      = Mathf.MoveTowards(_shown, 1f, Time.unscaledDeltaTime * 2f);
                // At 1.5 per second a full bar fades in about 0.67 s; disabling at 0 stops the
                // per-frame work until the next Show.
                _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, Time.unscaledDeltaTime * 1.5f);
                if (_group.alpha <= 0f) enabled = false;
            }
            else
            {
                float p = LoadProgress.Value;
                // Progress that drops is ignored, so the bar never moves back.
                if (p > _shown)
                    _shown = Mathf.Min(p, _shown + Mathf.Max(0.02f, (p - _shown) * 4f) * Time.unscaledDeltaTime);

                // The percentage is the eased value floored, so it reads 100% only once the bar is
                // truly full.
                _label.text = $"{LoadProgress.Label}  {Mathf.FloorToInt(_shown * 100f)}%";
            }
            // Clamped because a progress value above 1 would otherwise stretch the fill past the
            // track.
            _fill.anchorMax = new Vector2(Mathf.Clamp01(_shown), 1f);
        }
    }
}
