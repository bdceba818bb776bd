using Rogue.Sim;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Rogue.View
{
    // Grows a UI element a little while the pointer is over it.
    public class UiHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        bool over;
        public void OnPointerEnter(PointerEventData e) { over = true; Snd.Play("UiMove", .35f, 1f, .06f); }
        public void OnPointerExit(PointerEventData e) { over = false; }
        /// <summary>
        /// Resets the scale so an item disabled while hovered doesn't come back enlarged.
        /// </summary>
        void OnDisable() { over = false; transform.localScale = Vector3.one; }
        /// <summary>
        /// This is an exponential ease that holds across frame rates. At 60 fps it closes about 26%
        /// of the gap each frame.
        /// </summary>
        void Update() =>
            transform.localScale = Vector3.one * Mathf.Lerp(transform.localScale.x, over ? 1.06f : 1f,
                                                            1 - Mathf.Exp(-18 * Clock.Delta));
    }
    // Ticks a trail map on the shared clock.
    public class MapTicker : MonoBehaviour
    {
        public TrailMap map;
        /// <summary>
        /// With no map assigned, nothing ticks.
        /// </summary>
        void Update() => map?.Tick(Clock.Now);
    }
}
