/*
 * Passes middle-button clicks on this GameObject to a callback assigned from elsewhere in the
 * assembly.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PinRecipes
{
    public sealed class PinClick : MonoBehaviour, IPointerClickHandler
    {
        internal Action OnMiddle;
        
        public void OnPointerClick(PointerEventData eventData)
        {
            // Other buttons, a null Plugin.Instance or an unset callback make the click do
            // nothing.
            if (eventData.button == PointerEventData.InputButton.Middle && Plugin.Instance != null && OnMiddle != null)
            {
                OnMiddle();
            }
        }
    }
}
