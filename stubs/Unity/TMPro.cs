// Stand-in for TextMesh Pro (Unity.TextMeshPro): text components keep their text and styling; nothing is drawn.
using System;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Only two of TextMesh Pro's alignment values exist here, with the real enum's numbers; a new
    /// text starts at 0, which names no member, where TextMesh Pro starts at top left.
    /// </summary>
    public enum TextAlignmentOptions { Center = 514, Bottom = 1026 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static string Keyword_Underlay = "UNDERLAY_ON";
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
    }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, characterSpacing, outlineWidth;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public FontStyles fontStyle;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] private Material m_sharedMaterial;
        [NonSerialized] private Material _instance;

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font != null ? font.material : null;
            set { m_sharedMaterial = value; _instance = null; }
        }
        // this text's own copy of its material, made on first use
        public Material fontMaterial
        {
            get
            {
                if (_instance == null)
                {
                    var shared = fontSharedMaterial;
                    _instance = shared != null ? new Material(shared) : new Material(Shader.Find("TextMeshPro/Distance Field"));
                    _instance.name = (shared != null ? shared.name : "TMP") + " (Instance)";
                }
                return _instance;
            }
        }
        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
