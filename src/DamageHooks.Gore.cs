/*
 * Builds, caches and places the procedural gore for wounds: a layered ragged disc over a severed
 * stump, a tapered bone spur, and one shared particle emitter that sprays blood droplets. Meshes,
 * textures and materials are made on first request and kept in static fields, so all wounds share
 * them, while EnsureStumpGore and EmitBlood create or reuse objects for each event. The injury
 * reset walks the wound list backwards, rebroadcasts each synced wound with zero duration,
 * destroys its visuals and clears limb and part state. BroadcastActiveLimbStates replays whatever
 * is still active to Fusion.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Ralnoza;

internal static partial class DamageHooks
{
    /// <summary>
    /// Creates a wound's stump surface at most once. If stump gore is off for the wound or
    /// globally, any existing surface is destroyed and the attempted flag is cleared, so turning it
    /// back on rebuilds it on the next call.
    /// </summary>
    private static void EnsureStumpGore(Wound wound)
    {
        if (wound == null) return;
        if (!wound.HasStumpGore || !RalnozaMod.StumpGoreEnabled)
        {
            if (wound.StumpGore != null) UnityEngine.Object.Destroy(wound.StumpGore);
            wound.StumpGore = null;
            wound.StumpGoreAttempted = false;
            return;
        }
        // A missing anchor leaves nothing to parent to. An existing surface or an earlier attempt
        // also ends the call, so repeated calls are cheap.
        if (wound.Anchor == null || wound.StumpGore != null || wound.StumpGoreAttempted) return;
        // The flag is set before any work. A thrown exception or a missing mesh or material
        // therefore is not retried every call, and only the disabled branch above clears the flag.
        wound.StumpGoreAttempted = true;
        try
        {
            Mesh mesh = GetStumpGoreMesh();
            Material[] materials = GetStumpGoreMaterials();
            if (mesh == null || materials == null) return;
            GameObject surface = new GameObject("Ralnoza_RedStumpGore");
            surface.transform.SetParent(wound.Anchor, false);
            // A near-zero normal would give LookRotation no usable direction, so forward is used
            // instead.
            Vector3 outward = wound.LocalNormal.sqrMagnitude > 0.001f ? wound.LocalNormal.normalized : Vector3.forward;
            // The seed comes only from the wound and owner ids, with no time or shared random
            // state, so a rebuilt wound gets the same spin input. Shifting the owner id by 24 puts
            // its low byte in bits 24 to 31 of the seed.
            uint seed = wound.WoundId ^ ((uint)wound.OwnerId << 24) ^ 0xC2B2AE35u;
            float rotation = StableRandom01(seed) * 360f;
            // A world distance of 0.003 along the normal is converted into anchor-local space.
            // This sets the disc just above the wound point rather than on it.
            surface.transform.localPosition = wound.LocalPosition + BloodMarkScale.LocalOffsetForWorldDistance(wound.Anchor, outward, 0.003f);
            surface.transform.localRotation = Quaternion.LookRotation(outward) * Quaternion.Euler(0f, 0f, rotation);
            // Small stumps use 0.009, normal ones 0.028. The torso and head override below only
            // applies when the stump is not small.
            float diameter = wound.SmallStumpGore ? 0.009f : 0.028f;
            // Head, chest, upper chest and hips get the larger 0.038 disc.
            if (!wound.SmallStumpGore && (wound.FusionBoneId == (int)HumanBodyBones.Head || wound.FusionBoneId == (int)HumanBodyBones.Chest || wound.FusionBoneId == (int)HumanBodyBones.UpperChest || wound.FusionBoneId == (int)HumanBodyBones.Hips)) diameter = 0.038f;
            // The height is squashed so the disc is oval. For example, 0.028 gives 0.028 × 0.82 =
            // 0.02296 and 0.009 gives 0.00648. The helper turns this world size into a local scale
            // under the anchor.
            surface.transform.localScale = BloodMarkScale.ToLocal3DScale(surface.transform, new Vector3(diameter, diameter * (wound.SmallStumpGore ? 0.72f : 0.82f), diameter));
            MeshFilter filter = surface.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
            // Three materials, in rim, middle and center order, match the mesh's three submeshes
            // one to one.
            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(materials);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Copying the anchor's layer makes the disc render and cull with the limb it is
            // attached to.
            surface.layer = wound.Anchor.gameObject.layer;
            wound.StumpGore = surface;
        }
        catch (Exception exception)
        {
            MelonLogger.Warning("A red stump surface could not be created: " + exception.Message);
        }
    }

    /// <summary>
    /// Builds, once, a 73-vertex shallow cone: three elliptical rings of 24 vertices (y scaled by
    /// 0.84) at rising depth and shrinking radius, plus one off-center peak vertex.
    /// </summary>
    private static Mesh GetStumpGoreMesh()
    {
        if (_stumpGoreMesh != null) return _stumpGoreMesh;
        _stumpGoreMesh = new Mesh();
        _stumpGoreMesh.name = "Ralnoza_RaggedStumpSurfaceMesh";

        Vector3[] vertices = new Vector3[73];
        Vector2[] uvs = new Vector2[vertices.Length];
        // A fixed seed fed through a linear congruential step makes the ragged outline identical
        // on every run and every client.
        uint random = 0x6D2B79F5u;
        for (int vertex = 0; vertex < 24; vertex++)
        {
            float angle = vertex / 24f * Mathf.PI * 2f;
            random = random * 1664525u + 1013904223u;
            // The low 16 bits give an outer radius of 0.90 to 1.08, and bits 16 to 23 give a
            // middle factor of 0.94 to 1.04. The center ring is therefore 0.639 to 0.707, and the
            // dark ring cycles 0.3264, 0.3332 and 0.34 by vertex % 3.
            float outer = 0.90f + (random & 0xFFFFu) / 65535f * 0.18f;
            float middle = 0.94f + ((random >> 16) & 0xFFu) / 255f * 0.10f;
            float center = 0.68f * middle;
            float dark = 0.34f * (0.96f + vertex % 3 * 0.02f);
            vertices[vertex] = new Vector3(Mathf.Cos(angle) * outer, Mathf.Sin(angle) * outer * 0.84f, 0f);
            vertices[24 + vertex] = new Vector3(Mathf.Cos(angle) * center, Mathf.Sin(angle) * center * 0.84f, 0.045f);
            vertices[48 + vertex] = new Vector3(Mathf.Cos(angle) * dark, Mathf.Sin(angle) * dark * 0.84f, 0.065f);
        }
        int centerVertex = 72;
        vertices[centerVertex] = new Vector3(0.025f, -0.018f, 0.075f);
        for (int vertex = 0; vertex < vertices.Length; vertex++)
        {
            // UVs stay inside 0..1 for every vertex. The widest x of ±1.08 maps to 0.003..0.997,
            // and the tallest y of 1.08 × 0.84 ≈ 0.907 maps to about 0.001..0.999.
            uvs[vertex] = new Vector2(0.5f + vertices[vertex].x * 0.46f, 0.5f + vertices[vertex].y * 0.55f);
        }

        // Capacities are exact: 24 quads of 6 indices is 144 for each band, and a 24-triangle fan
        // is 72.
        List<int> rim = new List<int>(144);
        List<int> middleBand = new List<int>(144);
        List<int> centerBand = new List<int>(72);
        for (int vertex = 0; vertex < 24; vertex++)
        {
            int next = (vertex + 1) % 24;
            // Each quad between neighbouring rings becomes two triangles. The modulo wraps vertex
            // 23 back to 0, closing the ring.
            rim.Add(vertex); rim.Add(next); rim.Add(24 + vertex);
            rim.Add(next); rim.Add(24 + next); rim.Add(24 + vertex);
            middleBand.Add(24 + vertex); middleBand.Add(24 + next); middleBand.Add(48 + vertex);
            middleBand.Add(24 + next); middleBand.Add(48 + next); middleBand.Add(48 + vertex);
            centerBand.Add(48 + vertex); centerBand.Add(48 + next); centerBand.Add(centerVertex);
        }
        // Vertices are assigned before SetTriangles because Unity rejects triangle indices beyond
        // the current vertex count.
        _stumpGoreMesh.vertices = new Il2CppStructArray<Vector3>(vertices);
        _stumpGoreMesh.uv = new Il2CppStructArray<Vector2>(uvs);
        // Three submeshes let each band take its own colour from the material array.
        _stumpGoreMesh.subMeshCount = 3;
        _stumpGoreMesh.SetTriangles(new Il2CppStructArray<int>(rim.ToArray()), 0);
        _stumpGoreMesh.SetTriangles(new Il2CppStructArray<int>(middleBand.ToArray()), 1);
        _stumpGoreMesh.SetTriangles(new Il2CppStructArray<int>(centerBand.ToArray()), 2);
        _stumpGoreMesh.RecalculateNormals();
        _stumpGoreMesh.RecalculateBounds();
        return _stumpGoreMesh;
    }

    /// <summary>
    /// Returns null without caching when no shader in the fallback chain exists. EnsureStumpGore
    /// then skips the wound, and the next call searches again. Colours brighten and smoothness
    /// rises from rim to center.
    /// </summary>
    private static Material[] GetStumpGoreMaterials()
    {
        if (_stumpGoreMaterials != null) return _stumpGoreMaterials;
        Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Standard")
                     ?? Shader.Find("Unlit/Color")
                     ?? Shader.Find("Sprites/Default");
        if (shader == null) return null;
        _stumpGoreMaterials = new[]
        {
            CreateStumpGoreMaterial(shader, "Ralnoza_StumpGoreRim", new Color(0.16f, 0.008f, 0.015f, 1f), 0.28f),
            CreateStumpGoreMaterial(shader, "Ralnoza_StumpGoreMiddle", new Color(0.52f, 0.026f, 0.036f, 1f), 0.48f),
            CreateStumpGoreMaterial(shader, "Ralnoza_StumpGoreCenter", new Color(0.78f, 0.090f, 0.100f, 1f), 0.68f)
        };
        return _stumpGoreMaterials;
    }

    /// <summary>
    /// Writes both the URP property names (_BaseMap, _BaseColor, _Smoothness) and the built-in ones
    /// (_MainTex, _Color, _Glossiness). Each is guarded by HasProperty, so whichever fallback
    /// shader was found gets its colour. Queue 2000 is the opaque geometry queue.
    /// </summary>
    private static Material CreateStumpGoreMaterial(Shader shader, string name, Color color, float smoothness)
    {
        Texture2D texture = GetStumpGoreTexture();
        Material material = new Material(shader);
        material.name = name;
        material.color = color;
        material.mainTexture = texture;
        material.renderQueue = 2000;
        if (texture != null && material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
        if (texture != null && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
        return material;
    }

    /// <summary>
    /// Builds a 64×64 near-white mottled texture once. The material colour tints it, so the same
    /// texture serves all three stump bands.
    /// </summary>
    private static Texture2D GetStumpGoreTexture()
    {
        if (_stumpGoreTexture != null) return _stumpGoreTexture;
        const int size = 64;
        _stumpGoreTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        _stumpGoreTexture.name = "Ralnoza_MottledStumpTissue";
        _stumpGoreTexture.wrapMode = TextureWrapMode.Clamp;
        _stumpGoreTexture.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = x / (float)(size - 1);
                float v = y / (float)(size - 1);
                // An integer hash of the pixel coordinates gives per-pixel grain that is
                // repeatable. Int overflow simply wraps in unchecked C# arithmetic.
                uint hash = (uint)(x * 374761393 + y * 668265263);
                hash = (hash ^ (hash >> 13)) * 1274126177u;
                hash ^= hash >> 16;
                float grain = (hash & 0xFFFFu) / 65535f;
                float tissueWaves = Mathf.Sin(u * 17f + Mathf.Sin(v * 11f) * 1.6f) * 0.035f
                                  + Mathf.Cos(v * 21f - u * 8f) * 0.025f;
                float fibrousVariation = Mathf.Sin(u * 31f + v * 19f) * Mathf.Cos(v * 27f - u * 13f) * 0.035f;
                // Intensity is clamped to 0.68..1 before the edge darkening below.
                float intensity = Mathf.Clamp(0.88f + tissueWaves + fibrousVariation + (grain - 0.5f) * 0.11f, 0.68f, 1f);
                float distanceFromCenter = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                // Distance is 0 at the center, 1 at the edge midpoints and about 1.41 at the
                // corners. The factor is 1 at the center, lerp(0.68, 1, 0.2) = 0.744 at d = 1, and
                // 0.68 from d ≥ 1.08 outward.
                intensity *= Mathf.Lerp(0.68f, 1f, Mathf.Clamp01((1.08f - distanceFromCenter) * 2.5f));
                pixels[y * size + x] = new Color(intensity, intensity * 0.90f, intensity * 0.88f, 1f);
            }
        }
        _stumpGoreTexture.SetPixels(pixels);
        // Uploads without generating mipmaps and keeps the pixels readable.
        _stumpGoreTexture.Apply(false, false);
        return _stumpGoreTexture;
    }

    /// <summary>
    /// Builds, once, a 26-vertex spike: three 8-sided rings (radius 0.008, 0.016, 0.0055 at depth
    /// 0, 0.023, 0.075), a tip at depth 0.132 and a root at the origin. Odd sides use 0.82 of the
    /// radius for a jagged edge.
    /// </summary>
    private static Mesh GetBoneSpurMesh()
    {
        if (_boneSpurMesh != null) return _boneSpurMesh;
        _boneSpurMesh = new Mesh();
        _boneSpurMesh.name = "Ralnoza_BoneSpurMesh";

        Vector3[] vertices = new Vector3[26];
        float[] radii = { 0.008f, 0.016f, 0.0055f };
        float[] depths = { 0.000f, 0.023f, 0.075f };
        for (int ring = 0; ring < 3; ring++)
        {
            for (int side = 0; side < 8; side++)
            {
                float angle = side / 8f * Mathf.PI * 2f;
                float edgeVariation = side % 2 == 0 ? 1f : 0.82f;
                vertices[ring * 8 + side] = new Vector3(Mathf.Cos(angle) * radii[ring] * edgeVariation, Mathf.Sin(angle) * radii[ring] * edgeVariation, depths[ring]);
            }
        }
        int tip = 24;
        int root = 25;
        vertices[tip] = new Vector3(0.002f, -0.001f, 0.132f);
        vertices[root] = Vector3.zero;
        // Exact capacity: 2 bands × 8 quads × 6 indices is 96, plus 8 root and 8 tip triangles is
        // 48, giving 144.
        List<int> triangles = new List<int>(144);
        for (int band = 0; band < 2; band++)
        {
            for (int side = 0; side < 8; side++)
            {
                int next = (side + 1) % 8;
                int a = band * 8 + side;
                int aNext = band * 8 + next;
                int b = (band + 1) * 8 + side;
                int bNext = (band + 1) * 8 + next;
                triangles.Add(a); triangles.Add(aNext); triangles.Add(b);
                triangles.Add(aNext); triangles.Add(bNext); triangles.Add(b);
            }
        }
        for (int side = 0; side < 8; side++)
        {
            int next = (side + 1) % 8;
            // The root fan lists its vertices in the reverse order of the tip fan, so the base cap
            // and the tip cap face opposite ways.
            triangles.Add(root); triangles.Add(next); triangles.Add(side);
            triangles.Add(16 + side); triangles.Add(16 + next); triangles.Add(tip);
        }
        _boneSpurMesh.vertices = new Il2CppStructArray<Vector3>(vertices);
        _boneSpurMesh.triangles = new Il2CppStructArray<int>(triangles.ToArray());
        _boneSpurMesh.RecalculateNormals();
        _boneSpurMesh.RecalculateBounds();
        return _boneSpurMesh;
    }

    /// <summary>
    /// Uses the same shader fallback as the stump materials, but sets only a flat bone colour with
    /// no texture or smoothness. It returns null uncached when no shader is found.
    /// </summary>
    private static Material GetBoneSpurMaterial()
    {
        if (_boneSpurMaterial != null) return _boneSpurMaterial;
        Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Standard")
                     ?? Shader.Find("Unlit/Color")
                     ?? Shader.Find("Sprites/Default");
        if (shader == null) return null;
        Color bone = new Color(0.86f, 0.78f, 0.61f, 1f);
        _boneSpurMaterial = new Material(shader);
        _boneSpurMaterial.name = "Ralnoza_BoneSpurMaterial";
        _boneSpurMaterial.color = bone;
        _boneSpurMaterial.renderQueue = 2000;
        if (_boneSpurMaterial.HasProperty("_BaseColor")) _boneSpurMaterial.SetColor("_BaseColor", bone);
        if (_boneSpurMaterial.HasProperty("_Color")) _boneSpurMaterial.SetColor("_Color", bone);
        return _boneSpurMaterial;
    }

    /// <summary>
    /// Destroys the wound's three visual objects and clears every handle to them, including the
    /// mark's renderer and fade properties, so nothing later touches destroyed objects. The wound
    /// itself stays in the list, and callers remove it.
    /// </summary>
    private static void DestroyWoundVisuals(Wound wound)
    {
        if (wound == null) return;
        if (wound.Mark != null) UnityEngine.Object.Destroy(wound.Mark);
        if (wound.BoneSpur != null) UnityEngine.Object.Destroy(wound.BoneSpur);
        if (wound.StumpGore != null) UnityEngine.Object.Destroy(wound.StumpGore);
        wound.Mark = null;
        wound.MarkRenderer = null;
        wound.MarkFadeProperties = null;
        wound.BoneSpur = null;
        wound.StumpGore = null;
    }

    /// <summary>
    /// Draws from the shared WoundRandom, so the result lies in [min, max) and advances that
    /// generator's sequence.
    /// </summary>
    private static float RandomRange(float min, float max)
    {
        return min + (max - min) * (float)WoundRandom.NextDouble();
    }

    /// <summary>
    /// Sprays one burst from a single reusable emitter and returns whether anything was emitted.
    /// Non-finite positions, the per-frame burst cap and a failed emitter setup all return false.
    /// </summary>
    private static bool EmitBlood(Vector3 position, Vector3 normal, float severity = 1f, bool explosive = false)
    {
        if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z) ||
            float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z)) return false;
        int frame = Time.frameCount;
        // The counter resets on the first call of each new frame, so the cap limits bursts per
        // frame, not in total.
        if (_bloodEmissionFrame != frame) { _bloodEmissionFrame = frame; _bloodBurstsThisFrame = 0; }
        if (_bloodBurstsThisFrame >= RalnozaMod.MaximumBloodBurstsPerFrame) return false;
        if (_bloodEmitter == null)
        {
            try
            {
                _bloodEmitterObject = new GameObject("Ralnoza_BloodEmitter");
                _bloodEmitter = _bloodEmitterObject.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = _bloodEmitter.main;
                // World simulation space keeps earlier particles where they were spawned when the
                // emitter moves to the next wound.
                main.loop = true; main.duration = 1f; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 768;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.3f);
                main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
                ParticleSystem.EmissionModule emission = _bloodEmitter.emission;
                // With a zero rate only the Emit calls below produce particles. Looping play just
                // keeps the system alive.
                emission.rateOverTime = 0f;
                ParticleSystem.ShapeModule shape = _bloodEmitter.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 18f;
                shape.radius = 0.012f;
                ParticleSystemRenderer particleRenderer = _bloodEmitterObject.GetComponent<ParticleSystemRenderer>();
                Material particleMaterial = GetBloodParticleMaterial();
                if (particleRenderer != null)
                {
                    if (particleMaterial != null) particleRenderer.sharedMaterial = particleMaterial;
                    particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                    particleRenderer.alignment = ParticleSystemRenderSpace.View;
                    particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    particleRenderer.receiveShadows = false;
                    particleRenderer.enabled = true;
                }
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _bloodEmitter.colorOverLifetime;
                colorOverLifetime.enabled = true;
                Gradient lifetime = new Gradient();
                lifetime.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.92f, 0f), new GradientAlphaKey(0.70f, 0.62f), new GradientAlphaKey(0f, 1f) });
                colorOverLifetime.color = new ParticleSystem.MinMaxGradient(lifetime);
                _bloodEmitter.Play(true);
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("Reusable blood particles could not be created: " + exception.Message);
                // A partly built emitter is destroyed and both fields cleared, so the next call
                // tries again from scratch.
                if (_bloodEmitterObject != null) UnityEngine.Object.Destroy(_bloodEmitterObject);
                _bloodEmitterObject = null; _bloodEmitter = null;
                return false;
            }
        }
        if (!_bloodEmitter.isPlaying) _bloodEmitter.Play(true);
        Vector3 direction = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
        _bloodEmitterObject.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
        ParticleSystem.ShapeModule emitterShape = _bloodEmitter.shape;
        // Shape and main settings are overwritten on every call. They affect only the particles
        // emitted now and stay set until the next burst.
        emitterShape.angle = explosive ? 46f : 16f;
        emitterShape.radius = explosive ? 0.020f : 0.008f;
        // Severity is clamped to 1..8 and mapped to 0..1. For example, severity 4.5 gives 0.5, a
        // multiplier of lerp(0.8, 1.45, 0.5) = 1.125, and with BleedIntensity 1 an intensity of
        // 1.125 within the 0.2..2.2 clamp.
        float severityT = Mathf.Clamp01((Mathf.Clamp(severity, 1f, 8f) - 1f) / 7f);
        float intensity = Mathf.Clamp(RalnozaMod.BleedIntensity * Mathf.Lerp(0.8f, 1.45f, severityT), 0.2f, 2.2f);
        ParticleSystem.MainModule burst = _bloodEmitter.main;
        burst.startSpeed = explosive ? new ParticleSystem.MinMaxCurve(0.9f * intensity, 2.8f * intensity) : new ParticleSystem.MinMaxCurve(0.35f * intensity, 1.4f * intensity);
        burst.startSize = explosive ? new ParticleSystem.MinMaxCurve(0.006f * intensity, 0.018f * intensity) : new ParticleSystem.MinMaxCurve(0.004f * intensity, 0.012f * intensity);
        burst.startLifetime = explosive ? new ParticleSystem.MinMaxCurve(0.75f, 1.45f) : new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
        burst.startColor = new ParticleSystem.MinMaxGradient(Color.white);
        burst.gravityModifier = 0.7f;
        // Normal bursts give 5 particles at severity 1 and 19 at severity 8. Severity 0.25 gives
        // 3, because RoundToInt(0.5) rounds to even 0. Explosive bursts give 28 at severity 1 and
        // 56 at 8.
        int count = explosive
            ? Mathf.Clamp(24 + Mathf.RoundToInt(Mathf.Clamp(severity, 0.25f, 8f) * 4f), 24, 56)
            : Mathf.Clamp(3 + Mathf.RoundToInt(Mathf.Clamp(severity, 0.25f, 8f) * 2f), 3, 19);
        _bloodEmitter.Emit(count);
        _bloodBurstsThisFrame++;
        return true;
    }

    /// <summary>
    /// Bakes the droplet colour and shape into a texture and leaves the material white. A missing
    /// shader returns null uncached, and the emitter then keeps its default material.
    /// </summary>
    private static Material GetBloodParticleMaterial()
    {
        if (_bloodParticleMaterial != null) return _bloodParticleMaterial;
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) return null;
        const int size = 64;
        _bloodParticleTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        _bloodParticleTexture.name = "Ralnoza_TaperedBloodDroplet";
        _bloodParticleTexture.wrapMode = TextureWrapMode.Clamp;
        _bloodParticleTexture.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            float v = y / (size - 1f);
            // The half-width narrows from 0.432 at v = 0 to 0.012 at v = 1, giving a drop with a
            // tapered tail.
            float tail = 0.42f * Mathf.Pow(Mathf.Clamp01(1f - v), 0.62f) + 0.012f;
            for (int x = 0; x < size; x++)
            {
                float horizontal = Mathf.Abs(x / (size - 1f) - 0.5f) / tail;
                // Alpha fades over the bottom 1/14 and top 1/12 of the texture. The × 9 on width
                // makes the side edge fall off steeply where horizontal nears 1.
                float ends = Mathf.Clamp01(Mathf.Min(v * 14f, (1f - v) * 12f));
                float width = Mathf.Clamp01((1f - horizontal) * 9f);
                float alpha = width * width * ends;
                float shade = Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(1f - horizontal));
                pixels[y * size + x] = new Color(0.44f * shade, 0.015f * shade, 0.025f * shade, alpha);
            }
        }
        _bloodParticleTexture.SetPixels(pixels);
        _bloodParticleTexture.Apply(false, false);
        _bloodParticleMaterial = new Material(shader);
        _bloodParticleMaterial.name = "Ralnoza_BloodDropletMaterial";
        _bloodParticleMaterial.color = Color.white;
        _bloodParticleMaterial.mainTexture = _bloodParticleTexture;
        // Queue 3000 draws the droplets with transparent geometry so their alpha blends over
        // opaque surfaces.
        _bloodParticleMaterial.renderQueue = 3000;
        if (_bloodParticleMaterial.HasProperty("_BaseMap")) _bloodParticleMaterial.SetTexture("_BaseMap", _bloodParticleTexture);
        if (_bloodParticleMaterial.HasProperty("_MainTex")) _bloodParticleMaterial.SetTexture("_MainTex", _bloodParticleTexture);
        if (_bloodParticleMaterial.HasProperty("_BaseColor")) _bloodParticleMaterial.SetColor("_BaseColor", Color.white);
        if (_bloodParticleMaterial.HasProperty("_Color")) _bloodParticleMaterial.SetColor("_Color", Color.white);
        return _bloodParticleMaterial;
    }

    public static void ResetInjuries()
    {
        ResetInjuries(false);
    }

    /// <summary>
    /// When preserveSeveredBleeds is true, fading or violent bleeds that have not expired are kept.
    /// Everything else is broadcast as removed, destroyed and dropped.
    /// </summary>
    private static void ResetInjuries(bool preserveSeveredBleeds)
    {
        _hasObservedHealth = false;
        int injuredLimbs = 0;
        // Limbs 0 to 3 that were limp, broken or detached are recorded as bits before their state
        // is cleared, so only those limbs are rebroadcast afterwards.
        for (int i = 0; i < 4; i++)
        {
            if (Injuries[i].Limp || Injuries[i].Broken || Injuries[i].Detached) injuredLimbs |= 1 << i;
        }
        // The restore calls run while the injury flags are still set, before the loops below clear
        // them.
        RestoreAllLimbPhysics();
        RestoreHead();
        RestoreAllParts();
        RestoreDigitInjuries();
        // Iterating backwards keeps the indices of unvisited wounds valid while RemoveAt shifts
        // the list.
        for (int i = Wounds.Count - 1; i >= 0; i--)
        {
            Wound wound = Wounds[i];
            if (preserveSeveredBleeds && wound.Fading && wound.ExpiresAt > Time.time) continue;
            if (preserveSeveredBleeds && wound.ViolentBleed && wound.ExpiresAt > Time.time) continue;
            // A synced wound is sent with zero duration and the true flag set before its visuals
            // are destroyed.
            if (wound.SyncToFusion) FusionLimbSync.BroadcastWound(wound.WoundId, wound.FusionBoneId, wound.FusionLocalPosition, wound.FusionLocalNormal, wound.BleedSeverity, 0f, true, wound.HasBoneSpur, wound.HasStumpGore, wound.SmallStumpGore);
            DestroyWoundVisuals(wound);
            Wounds.RemoveAt(i);
        }
        foreach (Injury injury in Injuries)
        {
            injury.Damage = 0f;
            injury.ExpiresAt = 0f;
            injury.RecoveryStartsAt = 0f;
            injury.Limp = false;
            injury.Broken = false;
            injury.Detached = false;
            injury.HitCount = 0;
        }
        for (int i = 0; i < 4; i++) if ((injuredLimbs & (1 << i)) != 0) BroadcastLimbState((LimbGroup)i);
        // Only PartInjuries is cleared here. DigitInjuries is left to RestoreDigitInjuries.
        PartInjuries.Clear();
    }

    /// <summary>
    /// Replays all active limb, part, digit, head and wound state to Fusion. Each remaining time is
    /// floored at 0.1 seconds, so an item about to expire is never sent with zero or negative
    /// duration.
    /// </summary>
    public static void BroadcastActiveLimbStates()
    {
        for (int i = 0; i < 4; i++) if (Injuries[i].Limp || Injuries[i].Broken || Injuries[i].Detached) BroadcastLimbState((LimbGroup)i);
        foreach (KeyValuePair<PlayerDamageReceiver.BodyPart, PartInjury> pair in PartInjuries) if (pair.Value.Hidden) BroadcastPartBoneState(pair.Key, true, Mathf.Max(0.1f, pair.Value.ExpiresAt - Time.time));
        foreach (KeyValuePair<HumanBodyBones, DigitInjury> pair in DigitInjuries) if (pair.Value.Hidden) FusionLimbSync.BroadcastBoneState((int)pair.Key, true, Mathf.Max(0.1f, pair.Value.ExpiresAt - Time.time));
        // The head uses the expiry of its limb injury.
        if (_headHidden) FusionLimbSync.BroadcastBoneState((int)HumanBodyBones.Head, true, Mathf.Max(0.1f, Injuries[(int)LimbGroup.Head].ExpiresAt - Time.time));
        foreach (Wound wound in Wounds)
        {
            // Unsynced or already expired wounds are skipped. A fading wound is sent first and
            // then gets a separate fade message with the same remaining time.
            if (!wound.SyncToFusion || wound.ExpiresAt <= Time.time) continue;
            FusionLimbSync.BroadcastWound(wound.WoundId, wound.FusionBoneId, wound.FusionLocalPosition, wound.FusionLocalNormal, wound.BleedSeverity, Mathf.Max(0.1f, wound.ExpiresAt - Time.time), false, wound.HasBoneSpur, wound.HasStumpGore, wound.SmallStumpGore);
            if (wound.Fading) FusionLimbSync.BroadcastWoundFade(wound.WoundId, Mathf.Max(0.1f, wound.ExpiresAt - Time.time));
        }
    }
}
