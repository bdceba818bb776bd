using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Rogue.View
{
    // Hands the pointer's coming and going on a UI element to whoever set the actions.
    public class UiPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Action enter, exit;
        public void OnPointerEnter(PointerEventData e) => enter?.Invoke();
        public void OnPointerExit(PointerEventData e) => exit?.Invoke();
    }
}
