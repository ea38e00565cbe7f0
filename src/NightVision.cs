/*
 * Runs a fading night-vision effect for an XR player's head. Each Tick polls an optional
 * controller button binding that toggles the mod's request flag, then eases a shared fade value
 * toward 1 or 0. That fade scales a green spotlight parented to the head and the alpha of a
 * full-screen tint and status label. The light and overlay are created lazily on first need and
 * held in static fields. Clear destroys them and resets the fade and button state, so the next
 * Tick rebuilds everything from scratch.
 */
using UnityEngine;

namespace Ralnoza
{
    internal static class NightVision
    {
        /// <summary>
        /// Fade level from 0 (off) to 1 (full), used as a multiplier for light intensity and
        /// overlay alpha.
        /// </summary>
        private static float _fade;
        /// <summary>
        /// Pressed state from the previous poll, kept so a toggle fires only on the press edge.
        /// </summary>
        private static bool _lastButton;
        private static GameObject _lightObject;
        private static Light _light;
        private static GameObject _overlayObject;
        private static Canvas _canvas;
        private static UnityEngine.UI.RawImage _tint;
        private static UnityEngine.UI.Text _status;

        public static void Tick(Transform head, bool modEnabled)
        {
            PollControllerBinding(modEnabled);
            float target = modEnabled && RalnozaMod.NightVisionRequested ? 1f : 0f;
            // Unscaled time keeps fading while the game is paused. The frame delta is clamped to
            // 0.1 s, so one long frame moves the fade at most 0.35. At 3.5 per second, a full fade
            // takes about 0.29 s.
            _fade = Mathf.MoveTowards(_fade, target, Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f) * 3.5f);
            UpdateLight(head);
            UpdateOverlay();
        }

        private static void PollControllerBinding(bool modEnabled)
        {
            int binding = RalnozaMod.NightVisionBinding;
            // A changed binding drops the old button's state, so a newly bound button that is
            // already held counts as a fresh press.
            if (binding != _lastBinding)
            {
                _lastBinding = binding;
                _lastButton = false;
            }

            // Binding 0 means no button. An unreadable device also clears the edge state, so the
            // next successful read can toggle.
            if (!modEnabled || binding == 0 || !ReadBinding(binding, out bool pressed))
            {
                _lastButton = false;
                return;
            }

            // Toggles only on the rising edge, so holding the button does not flip the state every
            // frame.
            if (pressed && !_lastButton) RalnozaMod.SetNightVisionEnabled(!RalnozaMod.NightVisionRequested);
            _lastButton = pressed;
        }

        private static bool ReadBinding(int binding, out bool pressed)
        {
            pressed = false;
            try
            {
                // Binding codes 1-3, 7, 8 and 11 read the left hand and all others the right. The
                // switch pairs each left code with a right one for the same feature; for example,
                // 2 and 5 are the primary button.
                UnityEngine.XR.XRNode node = binding <= 3 ||
                              binding == 7 ||
                              binding == 8 ||
                              binding == 11 ? UnityEngine.XR.XRNode.LeftHand : UnityEngine.XR.XRNode.RightHand;
                var device = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(node);
                // A missing or disconnected controller yields false, which the caller treats as
                // not pressed.
                if (!device.isValid) return false;
                switch (binding)
                {
                    case 1:
                    case 4:
                        return device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.primary2DAxisClick, out pressed);
                    case 2:
                    case 5:
                        return device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.primaryButton, out pressed);
                    case 3:
                    case 6:
                        return device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.secondaryButton, out pressed);
                    case 7:
                    case 9:
                        return device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.gripButton, out pressed);
                    case 8:
                    case 10:
                        return device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.triggerButton, out pressed);
                    case 11:
                    case 12:
                        return device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.menuButton, out pressed);
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        private static void UpdateLight(Transform head)
        {
            // Hides the light by zeroing its intensity rather than destroying it, so fading back
            // in reuses it.
            if (head == null || _fade <= 0.001f)
            {
                if (_light != null) _light.intensity = 0f;
                return;
            }

            // Unity's null check is also true for destroyed objects, so the light is rebuilt if
            // either part was destroyed.
            if (_lightObject == null || _light == null)
            {
                _lightObject = new GameObject("RalnoZa_NightVisionLight");
                _light = _lightObject.AddComponent<Light>();
                _light.type = LightType.Spot;
                _light.spotAngle = 105f;
                _light.innerSpotAngle = 75f;
                _light.color = new Color(0.2f, 1f, 0.38f, 1f);
                _light.shadows = LightShadows.None;
                _light.renderMode = LightRenderMode.ForcePixel;
            }

            // Reparents only when the head transform changes, placing the light 3.5 cm up and 5 cm
            // forward, facing along the head's forward axis.
            if (_lightObject.transform.parent != head)
            {
                _lightObject.transform.SetParent(head, false);
                _lightObject.transform.localPosition = new Vector3(0f, 0.035f, 0.05f);
                _lightObject.transform.localRotation = Quaternion.identity;
            }
            _light.range = RalnozaMod.NightVisionRange;
            // For example, power 2 at fade 0.5 gives intensity 1.
            _light.intensity = RalnozaMod.NightVisionPower * _fade;
            _light.enabled = true;
        }

        private static void UpdateOverlay()
        {
            if (_fade <= 0.001f)
            {
                if (_tint != null) _tint.color = Color.clear;
                if (_status != null) _status.color = Color.clear;
                return;
            }

            EnsureOverlay();
            // Tint alpha is the configured green strength times the fade.
            if (_tint != null) _tint.color = new Color(0.05f, 0.8f, 0.18f, RalnozaMod.NightVisionGreen * _fade);
            if (_status != null)
            {
                // Pulse swings between 0.54 and 0.90, one cycle about every 2.6 s.
                float pulse = 0.72f + 0.18f * Mathf.Sin(Time.unscaledTime * 2.4f);
                _status.color = new Color(0.35f, 1f, 0.48f, _fade * pulse);
            }
        }

        private static void EnsureOverlay()
        {
            // Returns early once the root and tint exist, so construction normally runs only once.
            if (_overlayObject != null && _tint != null) return;
            try
            {
                _overlayObject = new GameObject("RalnoZa_NightVisionOverlay");
                _canvas = _overlayObject.AddComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order near the top of the allowed range draws the overlay above most
                // other screen-space canvases.
                _canvas.sortingOrder = 32750;

                var tintObject = new GameObject("GreenNightVisionTint");
                tintObject.transform.SetParent(_overlayObject.transform, false);
                _tint = tintObject.AddComponent<UnityEngine.UI.RawImage>();
                _tint.texture = Texture2D.whiteTexture;
                _tint.raycastTarget = false;
                _tint.color = Color.clear;
                var rect = _tint.rectTransform;
                // Stretches the tint across the whole screen with zero margins.
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;

                var textObject = new GameObject("NightVisionStatus");
                textObject.transform.SetParent(_overlayObject.transform, false);
                _status = textObject.AddComponent<UnityEngine.UI.Text>();
                _status.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                // Falls back to the legacy runtime font when Arial is not returned.
                if (_status.font == null)
                    _status.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                _status.fontSize = 22;
                _status.fontStyle = FontStyle.Bold;
                _status.alignment = TextAnchor.UpperRight;
                _status.text = "NIGHT VISION";
                _status.raycastTarget = false;
                _status.color = Color.clear;
                var statusRect = _status.rectTransform;
                statusRect.anchorMin = new Vector2(1f, 1f);
                statusRect.anchorMax = new Vector2(1f, 1f);
                statusRect.pivot = new Vector2(1f, 1f);
                // Pinned to the top-right corner, 42 px in from the right and 32 px down.
                statusRect.anchoredPosition = new Vector2(-42f, -32f);
                statusRect.sizeDelta = new Vector2(260f, 34f);
            }
            catch (System.Exception exception)
            {
                MelonLoader.MelonLogger.Warning("Night-vision overlay could not be created: " + exception.Message);
                // Clear destroys the partly built overlay and the light and zeroes the fade, so a
                // later frame starts over.
                Clear();
            }
        }

        public static void Clear()
        {
            _fade = 0f;
            _lastButton = false;
            // -1 matches no binding code, so the next poll treats the current binding as changed.
            _lastBinding = -1;
            if (_lightObject != null) Object.Destroy(_lightObject);
            if (_overlayObject != null) Object.Destroy(_overlayObject);
            _lightObject = null; _light = null;
            _overlayObject = null; _canvas = null; _tint = null; _status = null;
        }

        private static int _lastBinding = -1;
    }
}
