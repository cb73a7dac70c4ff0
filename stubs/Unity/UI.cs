// Stand-in for UnityEngine's UI (UnityEngine.UIModule, UnityEngine.UI and the ProceduralImage package):
// canvases and graphics keep their settings on RectTransforms; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    /// <summary>
    /// Unity's CanvasGroup also has interactable and ignoreParentGroups, which this stub lacks.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public sealed class RawImage : Graphic
    {
        public Texture texture;
    }

    [RequireComponent(typeof(Canvas))]
    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine.UI.ProceduralImage
{
    public sealed class ProceduralImage : Image
    {
        // setting the type puts that modifier on the object in place of any other
        public Type ModifierType
        {
            get => GetComponent<ProceduralImageModifier>()?.GetType();
            set
            {
                foreach (var m in GetComponents<ProceduralImageModifier>())
                    if (m.GetType() != value) DestroyImmediate(m);
                if (value != null && GetComponent(value) == null) gameObject.AddComponent(value);
            }
        }
    }

    public abstract class ProceduralImageModifier : MonoBehaviour { }

    public sealed class UniformModifier : ProceduralImageModifier
    {
        [SerializeField] private float radius;
        public float Radius { get => radius; set => radius = value; }
    }
}
