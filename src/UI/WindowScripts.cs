/*
 * Small components that turn uGUI pointer events into callbacks or polled fields. DragHandle
 * forwards drag deltas and the drag's end. WindowPointer records hover and the frame of the last
 * press. NameLinkClick resolves a left click on a TextMeshPro link into the link's ID.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TerraChat.UI
{
    internal sealed class DragHandle : MonoBehaviour, IDragHandler, IEndDragHandler
    {
        internal Action<Vector2> Dragged;
        internal Action Finished;
        public void OnDrag(PointerEventData eventData) { if (Dragged != null) Dragged(eventData.delta); }
        public void OnEndDrag(PointerEventData eventData) { if (Finished != null) Finished(); }
    }

    internal sealed class WindowPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler
    {
        internal bool Over;
        /// <summary>
        /// -1 means no press yet; comparing with Time.frameCount tells whether the window was
        /// pressed this frame.
        /// </summary>
        internal int LastPressFrame = -1;
        public void OnPointerEnter(PointerEventData eventData) { Over = true; }
        public void OnPointerExit(PointerEventData eventData) { Over = false; }
        public void OnPointerDown(PointerEventData eventData) { LastPressFrame = Time.frameCount; }
    }

    internal sealed class NameLinkClick : MonoBehaviour, IPointerClickHandler
    {
        internal Action<string> Clicked;
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            TMP_Text text = GetComponent<TMP_Text>();
            int index = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, eventData.pressEventCamera);
            // A negative index means the click hit no link, so nothing is reported.
            if (index < 0) return;
            string id = text.textInfo.linkInfo[index].GetLinkID();
            if (Clicked != null) Clicked(id);
        }
    }
}
