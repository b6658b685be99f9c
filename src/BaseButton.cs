/*
 * Extends Unity's Button with press animations and a single click callback. Pointer down plays
 * OnFocus on an optional Animator. Pointer up runs the callback from SetClickCallback, but only
 * while the button is interactable, then plays OnFocusOut.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syrilia.PelteVio {
	public class BaseButton : Button {
		private System.Action _ClickedCallback;
		private Animator _Animator;

		protected override void Start() {
			base.Start();
			_Animator = GetComponent<Animator>();
			// Navigation is a struct, so it is copied, edited and assigned back to turn off
			// keyboard and gamepad navigation.
			Navigation nav = navigation;
			nav.mode = Navigation.Mode.None;
			navigation = nav;
		}

		private void PlayButtonSe() {
		}

		public override void OnPointerDown(PointerEventData eventData) {
			base.OnPointerDown(eventData);
			_Animator?.Play("OnFocus", 0, 0f);
			PlayButtonSe();
		}

		public override void OnPointerUp(PointerEventData eventData) {
			base.OnPointerUp(eventData);
			if (_ClickedCallback != null && interactable) {
				_ClickedCallback();
			}
			_Animator?.Play("OnFocusOut", 0, 0f);
		}

		public void SetClickCallback(System.Action _click) {
			_ClickedCallback = _click;
		}

		public void SetInteractable(bool interactable) {
			this.interactable = interactable;
			if (GetComponent<CanvasGroup>() != null) {
				if (interactable) {
					GetComponent<CanvasGroup>().alpha = 1f;
				} else {
					GetComponent<CanvasGroup>().alpha = 0.5f;
				}
			}
		}
	}
}
