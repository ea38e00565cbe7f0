/*
 * Turns damage into an intensity from 0 to 1 that drives a red screen overlay and a ringing tone.
 * Intensity rises through RegisterDamage, and through Update whenever health is below max. Once
 * health is full again it fades over VisionFadeSeconds. UpdateVision lazily builds a full-screen
 * canvas and bakes a 128x128 texture of vignette and blood drops, scaling its alpha between
 * rebuilds. UpdateHearing plays a looping generated tone parented to the head, with volume scaled
 * by intensity, and Clear destroys everything created.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace Ralnoza;

internal static class TraumaEffects
{
    private const int TextureSize = 128;
    /// <summary>
    /// Pixel buffer reused across rebuilds, so the 16384 colors are not reallocated.
    /// </summary>
    private static readonly Color[] OverlayPixels = new Color[TextureSize * TextureSize];
    /// <summary>
    /// Room for up to 32 drops; each rebuild fills only the first 2 to 32 entries.
    /// </summary>
    private static readonly Drop[] OverlayDrops = new Drop[32];
    private static readonly System.Random OverlayRandom = new();
    private static readonly Color VignetteColor = new(0.055f, 0.002f, 0.009f, 1f);
    private static readonly Color BloodColor = new(0.32f, 0.012f, 0.018f, 1f);
    private static float _intensity;
    /// <summary>
    /// Intensity the current texture was baked at, at least 0.01 after any rebuild; the image alpha
    /// is intensity divided by this value.
    /// </summary>
    private static float _textureIntensity;
    private static bool _textureDirty = true;
    /// <summary>
    /// Set while health is below max, so that reaching full health starts the fade exactly once.
    /// </summary>
    private static bool _waitingForFullHealth;
    private static bool _fading;
    private static GameObject _overlayObject;
    private static GameObject _ringObject;
    private static Canvas _overlayCanvas;
    private static RawImage _overlayImage;
    private static Texture2D _overlayTexture;
    private static float _nextCameraCheckAt;
    private static AudioSource _ringSource;
    private static AudioClip _ringClip;

    private struct Drop
    {
        public float X;
        public float Y;
        public float Cosine;
        public float Sine;
        public float InverseRadius;
        public float InverseStretchedRadius;
        public float Opacity;
    }

    public static void RegisterDamage(float damage)
    {
        if (damage <= 0f)
        {
            return;
        }

        // Damage accumulates toward 1: with DamageForMaxVision at 50, a hit of 10 adds 0.2. Any
        // new damage cancels a running fade.
        _intensity = Mathf.Clamp01(_intensity + damage / RalnozaMod.DamageForMaxVision);
        _waitingForFullHealth = true;
        _fading = false;
        _textureDirty = true;
    }

    public static void MarkTextureDirty() => _textureDirty = true;

    public static void Update(Il2CppSLZ.Marrow.Health health, Transform head)
    {
        // Capped at 0.1 seconds so one long frame cannot drain much of the fade at once.
        float deltaTime = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        if (health != null && health.max_Health > 0f)
        {
            if (health.curr_Health < health.max_Health - 0.01f)
            {
                // The fraction of health lost is a floor, never a cap: max 100 and current 60 give
                // 0.4, which leaves a higher value from RegisterDamage intact.
                float loss = Mathf.Clamp01((health.max_Health - health.curr_Health) / health.max_Health);
                _intensity = Mathf.Max(_intensity, loss);
                _waitingForFullHealth = true;
                _fading = false;
            }
            else if (_waitingForFullHealth)
            {
                _waitingForFullHealth = false;
                _fading = true;
            }
        }

        if (_fading)
        {
            // Linear fade: full intensity takes VisionFadeSeconds to clear, and 0.5 takes half as
            // long.
            _intensity = Mathf.Max(0f, _intensity - deltaTime / RalnozaMod.VisionFadeSeconds);
            if (_intensity <= 0.001f)
            {
                _intensity = 0f;
                _fading = false;
                // Marks the texture dirty so the next appearance bakes a fresh one instead of
                // reusing the faded bake.
                _textureDirty = true;
            }
        }

        UpdateVision();
        UpdateHearing(head);
    }

    private static void UpdateVision()
    {
        // Overlay: vignette (edge darkening) + blood drops.
        if (!RalnozaMod.DamageVisionEffectsEnabled || _intensity <= 0.001f)
        {
            if (_overlayImage != null)
            {
                _overlayImage.color = new Color(1f, 1f, 1f, 0f);
            }
            return;
        }

        EnsureOverlay();
        if (_overlayImage == null)
        {
            return;
        }

        // Rebuilds only when dirty or when intensity climbs more than 0.08 above the baked value;
        // smaller changes are handled by alpha alone.
        if (_textureDirty || _intensity > _textureIntensity + 0.08f)
        {
            RebuildOverlayTexture();
        }

        // Alpha scales the baked texture: baked at 0.6 and now at 0.3 gives alpha 0.5, while
        // values just above the baked level clamp to 1.
        _overlayImage.color = new Color(
            1f,
            1f,
            1f,
            Mathf.Clamp01(_intensity / Mathf.Max(0.01f, _textureIntensity)));
    }

    private static void EnsureOverlay()
    {
        if (_overlayObject != null && _overlayImage != null)
        {
            ConfigureOverlayCamera();
            return;
        }

        try
        {
            _overlayObject = new GameObject("Ralnoza_DamageVisionOverlay");
            _overlayCanvas = _overlayObject.AddComponent<Canvas>();
            _overlayCanvas.pixelPerfect = false;
            // A very high sort order puts the overlay above screen-space canvases with lower
            // orders.
            _overlayCanvas.sortingOrder = short.MaxValue - 7;

            var visionObject = new GameObject("Ralnoza_DamageVisionImage");
            visionObject.transform.SetParent(_overlayObject.transform, false);
            _overlayImage = visionObject.AddComponent<RawImage>();
            _overlayImage.raycastTarget = false;
            _overlayImage.color = new Color(1f, 1f, 1f, 0f);

            // Anchors stretched to the parent with zero offsets make the image cover the whole
            // canvas.
            var rectTransform = _overlayImage.rectTransform;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = Vector2.zero;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            ConfigureOverlayCamera();
            _textureDirty = true;
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("Damage vision overlay could not be created: " + exception.Message);
            // Destroys partially created objects so a later frame retries from scratch.
            DestroyOverlay();
        }
    }

    private static void ConfigureOverlayCamera()
    {
        if (_overlayCanvas == null)
        {
            return;
        }

        // Keep the overlay visible by rendering it in screen space instead of retaining a dead camera.
        if (Time.unscaledTime < _nextCameraCheckAt && _overlayCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return;
        }
        _nextCameraCheckAt = Time.unscaledTime + 0.5f;

        // Once in overlay mode this runs at most every 0.5 seconds; any other mode, or a leftover
        // camera, is reset to a camera-less screen overlay.
        if (_overlayCanvas.renderMode != RenderMode.ScreenSpaceOverlay || _overlayCanvas.worldCamera != null)
        {
            _overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _overlayCanvas.worldCamera = null;
        }
    }

    private static void RebuildOverlayTexture()
    {
        float intensity = Mathf.Clamp01(_intensity);
        Color[] pixels = OverlayPixels;
        // Drop count grows with intensity: 0 gives 2, 0.5 gives 17, and 1 gives 32, the array
        // size.
        int dropCount = Mathf.Clamp(2 + Mathf.RoundToInt(30f * intensity), 2, OverlayDrops.Length);

        for (int d = 0; d < dropCount; d++)
        {
            // Radius runs 0.012 to 0.054 in texture units, stretched 1.1 to 3.9 times along one
            // axis and tilted up to 0.4 radians either way. Every rebuild draws new random drops.
            float radius = 0.012f + (float)OverlayRandom.NextDouble() * 0.042f;
            float stretch = 1.1f + (float)OverlayRandom.NextDouble() * 2.8f;
            float angle = ((float)OverlayRandom.NextDouble() - 0.5f) * 0.8f;
            OverlayDrops[d] = new Drop
            {
                X = (float)OverlayRandom.NextDouble(),
                Y = (float)OverlayRandom.NextDouble(),
                Cosine = Mathf.Cos(angle),
                Sine = Mathf.Sin(angle),
                InverseRadius = 1f / radius,
                InverseStretchedRadius = 1f / (radius * stretch),
                Opacity = 0.35f + (float)OverlayRandom.NextDouble() * 0.5f
            };
        }

        for (int y = 0; y < TextureSize; y++)
        {
            float v = (y + 0.5f) / TextureSize;
            for (int x = 0; x < TextureSize; x++)
            {
                float u = (x + 0.5f) / TextureSize;
                float radial = new Vector2((u - 0.5f) * 2f, (v - 0.5f) * 2f).magnitude;
                // Distance from the center is 0 in the middle and about 1.41 at the corners.
                // Nothing darkens inside 0.30; a radial of 0.7 gives InverseLerp 0.5, about 0.33
                // after the power curve.
                float screenVignette = Mathf.Pow(Mathf.InverseLerp(0.30f, 1.10f, radial), 1.6f);
                float vignetteAlpha = screenVignette * RalnozaMod.VignetteStrength * intensity * 0.78f;

                float dropAlpha = 0f;
                for (int d = 0; d < dropCount; d++)
                {
                    Drop drop = OverlayDrops[d];
                    float dx = u - drop.X;
                    float dy = v - drop.Y;
                    // Rotate into the drop's elongated frame.
                    float ru = dx * drop.Cosine - dy * drop.Sine;
                    float rv = dx * drop.Sine + dy * drop.Cosine;
                    float sx = ru * drop.InverseRadius;
                    float sy = rv * drop.InverseStretchedRadius;
                    // A normalized squared distance below 1 lies inside the ellipse. Alpha falls
                    // from the drop's opacity at its center to 0 at its edge, and overlapping
                    // drops keep the strongest.
                    float distance = sx * sx + sy * sy;
                    if (distance < 1f)
                    {
                        dropAlpha = Mathf.Max(dropAlpha, (1f - distance) * drop.Opacity * RalnozaMod.BloodScreenStrength * intensity);
                    }
                }

                // Source-over compositing: blood paints dark red over the near-black vignette.
                float alpha = 1f - (1f - vignetteAlpha) * (1f - dropAlpha);
                if (alpha <= 0.001f)
                {
                    pixels[y * TextureSize + x] = Color.clear;
                    continue;
                }
                // Color shifts toward blood by the drops' share: vignette 0.5 with drop 0.4 gives
                // alpha 1 - 0.5 * 0.6 = 0.7 and a blood weight of about 0.44.
                float bloodWeight = dropAlpha / Mathf.Max(0.001f, vignetteAlpha + dropAlpha);
                Color color = Color.Lerp(VignetteColor, BloodColor, Mathf.Clamp01(bloodWeight));
                pixels[y * TextureSize + x] = new Color(color.r, color.g, color.b, alpha);
            }
        }

        if (_overlayTexture == null)
        {
            _overlayTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
        }
        _overlayTexture.name = "Ralnoza_DamageOverlayTexture";
        _overlayTexture.wrapMode = TextureWrapMode.Clamp;
        _overlayTexture.filterMode = FilterMode.Bilinear;
        _overlayTexture.SetPixels(pixels);
        // Uploads to the GPU without mipmaps and keeps the texture readable for the next
        // SetPixels.
        _overlayTexture.Apply(false, false);
        if (_overlayImage != null)
        {
            _overlayImage.texture = _overlayTexture;
        }
        // The 0.01 floor keeps the alpha division in UpdateVision bounded.
        _textureIntensity = Mathf.Max(0.01f, intensity);
        _textureDirty = false;
    }

    private static void UpdateHearing(Transform head)
    {
        // When the feature is off, intensity or volume is near zero, or there is no head, the tone
        // is stopped if playing.
        if (!RalnozaMod.DamageHearingEffectsEnabled || _intensity <= 0.005f || RalnozaMod.EarRingVolume <= 0.0001f || head == null)
        {
            if (_ringSource != null && _ringSource.isPlaying)
            {
                _ringSource.Stop();
            }
            return;
        }

        EnsureRing(head);
        if (_ringSource == null)
        {
            return;
        }

        // Reparents when the head transform changes, so the tone follows the current head.
        if (_ringObject != null && _ringObject.transform.parent != head)
        {
            _ringObject.transform.SetParent(head, false);
        }
        // Volume tracks intensity, so the ringing fades along with the overlay.
        _ringSource.volume = RalnozaMod.EarRingVolume * _intensity;
        if (!_ringSource.isPlaying)
        {
            _ringSource.Play();
        }
    }

    private static void EnsureRing(Transform head)
    {
        if (_ringSource != null)
        {
            return;
        }

        try
        {
            const int sampleRate = 22050;
            // One second of mono audio at 22050 Hz. Both tones are whole-hertz, so each completes
            // whole cycles and the loop joins cleanly.
            float[] samples = new float[sampleRate];
            for (int i = 0; i < sampleRate; i++)
            {
                float time = i / (float)sampleRate;
                // Two sines at 5600 and 5900 Hz, mixed 0.7 and 0.3, then scaled to a peak of 0.12.
                float sample = Mathf.Sin(2f * Mathf.PI * 5600f * time) * 0.70f + Mathf.Sin(2f * Mathf.PI * 5900f * time) * 0.30f;
                samples[i] = sample * 0.12f;
            }

            _ringClip = AudioClip.Create("Ralnoza_TinnitusTone", sampleRate, 1, sampleRate, false);
            if (_ringClip == null || !_ringClip.SetData(samples, 0))
            {
                // Throwing sends the failure into the catch, which logs it and destroys partial
                // objects.
                throw new InvalidOperationException("The tinnitus tone could not be generated.");
            }
            _ringObject = new GameObject("Ralnoza_Tinnitus");
            _ringObject.transform.SetParent(head, false);
            _ringSource = _ringObject.AddComponent<AudioSource>();
            _ringSource.clip = _ringClip;
            _ringSource.loop = true;
            _ringSource.playOnAwake = false;
            // A spatialBlend of 0 plays the tone in 2D, unaffected by position.
            _ringSource.spatialBlend = 0f;
            _ringSource.volume = 0f;
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("Tinnitus audio could not be created: " + exception.Message);
            DestroyRing();
        }
    }

    /// <summary>
    /// Returns to the initial state; the overlay and tone are rebuilt the next time they are
    /// needed.
    /// </summary>
    public static void Clear()
    {
        _intensity = 0f;
        _textureIntensity = 0f;
        _waitingForFullHealth = false;
        _fading = false;
        _textureDirty = true;
        _nextCameraCheckAt = 0f;
        DestroyOverlay();
        DestroyRing();
    }

    private static void DestroyOverlay()
    {
        if (_overlayObject != null)
        {
            UnityEngine.Object.Destroy(_overlayObject);
        }
        if (_overlayTexture != null)
        {
            UnityEngine.Object.Destroy(_overlayTexture);
        }
        _overlayObject = null;
        _overlayCanvas = null;
        _overlayImage = null;
        _overlayTexture = null;
    }

    private static void DestroyRing()
    {
        if (_ringObject != null)
        {
            UnityEngine.Object.Destroy(_ringObject);
        }
        if (_ringClip != null)
        {
            UnityEngine.Object.Destroy(_ringClip);
        }
        _ringObject = null;
        _ringSource = null;
        _ringClip = null;
    }
}
