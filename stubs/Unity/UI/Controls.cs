// Stand-in for the Unity engine: UnityEngine.UI controls and canvas parts (Selectable, Button, ColorBlock, CanvasScaler, GraphicRaycaster, RectMask2D).
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }

        internal static ColorBlock Default => new ColorBlock
        {
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
        };
    }

    public class Selectable : UIBehaviour, INeedsRectTransform
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.Default;

        /// <summary>Interactable, and no CanvasGroup above says otherwise (as Unity's).</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A (left) click on an active, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>The scale a root canvas gets (Unity's formulas for each mode).</summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Scale with screen size, matching width or height (log-space blend); constant pixel size keeps 1.</summary>
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            double lw = Math.Log(Screen.width / referenceResolution.x, 2), lh = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, lw + (lh - lw) * matchWidthOrHeight);
        }
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    /// <summary>Lets the EventSystem hit this canvas's raycast-target graphics.</summary>
    public class GraphicRaycaster : BaseRaycaster { }

    /// <summary>Clips its children to its rect (the host's visible-text and raycast checks honour it).</summary>
    public class RectMask2D : UIBehaviour, INeedsRectTransform { }
}
