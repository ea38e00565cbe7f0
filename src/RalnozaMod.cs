/*
 * Sets up and runs a BONELAB mod under MelonLoader. On load it creates every saved setting and
 * subscribes handlers to BoneLib's damage, resurrection, level-unload, gun-fire and avatar-switch
 * events. It then installs the injury, blood-transfer and Fusion sync hooks and builds a BoneMenu
 * page that edits and saves the settings. Each frame it ticks the injury, blood, screen-effect,
 * night-vision and teammate-indicator systems, each inside its own exception guard. The internal
 * static properties at the end are how those systems read the settings: each reading is gated by
 * the master Enabled switch where the code applies it, and clamped or given a fallback.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Ralnoza
{
    /// <summary>
    /// MelonLoader creates one instance and calls OnInitializeMelon once, then OnUpdate every
    /// frame. All settings live in static fields so other classes can read them through the
    /// internal properties without holding an instance.
    /// </summary>
    public sealed class RalnozaMod : MelonMod
    {
        /// <summary>
        /// This name is both the preferences category identifier and the title of the root BoneMenu
        /// page.
        /// </summary>
        private const string CategoryName = "RalnoZa";
        /// <summary>
        /// Stays null until OnInitializeMelon runs. Set&lt;T&gt; uses it to write every menu change
        /// to the preferences file.
        /// </summary>
        private static MelonPreferences_Category? _prefs;
        /// <summary>
        /// Every entry field is null until OnInitializeMelon assigns it. The properties read them
        /// with ?. and numeric reads fall back to numbers equal to the CreateEntry defaults.
        /// Boolean reads written as == true report false before initialization, even for options
        /// whose default is true.
        /// </summary>
        private static MelonPreferences_Entry<bool>? _enabled;
        private static MelonPreferences_Entry<bool>? _bodyRecoilEnabled;
        private static MelonPreferences_Entry<float>? _bodyRecoilImpulse;
        private static MelonPreferences_Entry<bool>? _limbInjuries;
        private static MelonPreferences_Entry<bool>? _bloodEffects;
        private static MelonPreferences_Entry<bool>? _woundMarks;
        private static MelonPreferences_Entry<bool>? _stumpGoreEnabled;
        private static MelonPreferences_Entry<bool>? _restoreAtFullHealth;
        private static MelonPreferences_Entry<bool>? _hideHeadOnSevere;
        private static MelonPreferences_Entry<bool>? _wholeLimbLossEnabled;
        private static MelonPreferences_Entry<bool>? _hideLimbPartsOnSevere;
        private static MelonPreferences_Entry<bool>? _fingerInjuriesEnabled;
        private static MelonPreferences_Entry<bool>? _invertLimbSides;
        private static MelonPreferences_Entry<bool>? _limbDamageLimpPhysics;
        private static MelonPreferences_Entry<float>? _severeThreshold;
        private static MelonPreferences_Entry<float>? _injuryDuration;
        private static MelonPreferences_Entry<float>? _limpDuration;
        private static MelonPreferences_Entry<float>? _bleedIntensity;
        private static MelonPreferences_Entry<float>? _severeBleedMultiplier;
        private static MelonPreferences_Entry<float>? _woundLifetime;
        private static MelonPreferences_Entry<float>? _woundMarkSize;
        private static MelonPreferences_Entry<float>? _woundMarkFadeSeconds;
        private static MelonPreferences_Entry<float>? _brokenLimbRecoveryDelay;
        private static MelonPreferences_Entry<float>? _brokenLimbRecoveryDuration;
        /// <summary>
        /// The two hit counts are stored as plain ints. LimpAfterHits and BreakAfterHits clamp them
        /// and keep the break count above the weaken count.
        /// </summary>
        private static MelonPreferences_Entry<int>? _limpAfterHits;
        private static MelonPreferences_Entry<int>? _breakAfterHits;
        private static MelonPreferences_Entry<float>? _limbBreakDamageThreshold;
        private static MelonPreferences_Entry<float>? _headHideThreshold;
        private static MelonPreferences_Entry<float>? _limbPartHideThreshold;
        private static MelonPreferences_Entry<float>? _fingerBreakThreshold;
        private static MelonPreferences_Entry<float>? _handHideThreshold;
        private static MelonPreferences_Entry<float>? _wholeLimbHideThreshold;
        private static MelonPreferences_Entry<int>? _maxWounds;
        private static MelonPreferences_Entry<bool>? _damageVisionEffects;
        private static MelonPreferences_Entry<bool>? _damageHearingEffects;
        private static MelonPreferences_Entry<float>? _damageForMaxVision;
        private static MelonPreferences_Entry<float>? _visionFadeSeconds;
        private static MelonPreferences_Entry<float>? _vignetteStrength;
        private static MelonPreferences_Entry<float>? _bloodScreenStrength;
        private static MelonPreferences_Entry<float>? _earRingVolume;
        private static MelonPreferences_Entry<bool>? _impactBloodEnabled;
        private static MelonPreferences_Entry<float>? _impactBloodMinimumDamage;
        private static MelonPreferences_Entry<float>? _impactBloodLifetime;
        private static MelonPreferences_Entry<float>? _impactBloodMarkSize;
        private static MelonPreferences_Entry<float>? _impactBloodRange;
        private static MelonPreferences_Entry<int>? _maximumImpactBloodMarks;
        private static MelonPreferences_Entry<int>? _maximumBloodBurstsPerFrame;
        private static MelonPreferences_Entry<bool>? _aimAssistEnabled;
        private static MelonPreferences_Entry<float>? _aimAssistStrength;
        private static MelonPreferences_Entry<float>? _aimAssistCone;
        private static MelonPreferences_Entry<float>? _aimAssistRange;
        private static MelonPreferences_Entry<bool>? _aimAssistDotEnabled;
        private static MelonPreferences_Entry<bool>? _aimAssistHeadPoint;
        private static MelonPreferences_Entry<bool>? _aimAssistDistanceTextEnabled;
        private static MelonPreferences_Entry<float>? _aimAssistDotRed;
        private static MelonPreferences_Entry<float>? _aimAssistDotGreen;
        private static MelonPreferences_Entry<float>? _aimAssistDotBlue;
        private static MelonPreferences_Entry<float>? _aimAssistDotOpacity;
        private static MelonPreferences_Entry<float>? _aimAssistDotSize;
        private static MelonPreferences_Entry<float>? _aimAssistDotSurfaceOffset;
        private static MelonPreferences_Entry<float>? _aimAssistDistanceSizeStrength;
        private static MelonPreferences_Entry<float>? _aimAssistDistanceTextOffset;
        /// <summary>
        /// These three ints are coded choices, not quantities. The properties clamp them to 0–11
        /// for shape, 0–6 for colour preset and 0–3 for text position.
        /// </summary>
        private static MelonPreferences_Entry<int>? _aimAssistDotShape;
        private static MelonPreferences_Entry<int>? _aimAssistDotColorPreset;
        private static MelonPreferences_Entry<int>? _aimAssistDistanceTextPosition;
        private static MelonPreferences_Entry<float>? _severedBleedDuration;
        private static MelonPreferences_Entry<float>? _boneProtrusionChance;
        private static MelonPreferences_Entry<bool>? _soundEffectsEnabled;
        private static MelonPreferences_Entry<bool>? _aimLockSoundEnabled;
        private static MelonPreferences_Entry<float>? _impactSoundVolume;
        private static MelonPreferences_Entry<float>? _aimLockSoundVolume;
        private static MelonPreferences_Entry<bool>? _nightVisionEnabled;
        /// <summary>
        /// Integer code for the controller button. The menu label lists what 0 to 12 select, and
        /// NightVisionBinding clamps to that range.
        /// </summary>
        private static MelonPreferences_Entry<int>? _nightVisionBinding;
        private static MelonPreferences_Entry<float>? _nightVisionRange;
        private static MelonPreferences_Entry<float>? _nightVisionPower;
        private static MelonPreferences_Entry<float>? _nightVisionGreen;
        /// <summary>
        /// One flag per subsystem ticked in OnUpdate. LogUpdateFailure sets a flag after its first
        /// warning, and nothing here clears it, so each subsystem logs at most one warning per
        /// session.
        /// </summary>
        private static bool _loggedTeamUpdateFailure;
        private static bool _loggedRemoteInjuryUpdateFailure;
        private static bool _loggedNightVisionUpdateFailure;
        private static bool _loggedTraumaUpdateFailure;
        private static bool _loggedBloodUpdateFailure;
        private static bool _loggedInjuryUpdateFailure;
        /// <summary>
        /// Instance ID of the last avatar whose injuries were reset. It starts at 0, which
        /// ClearStaleInjuriesAfterAvatarLoad treats as no ID, so the first real avatar always
        /// triggers a reset.
        /// </summary>
        private static int _lastCleanedAvatarId;

        /// <summary>
        /// Runs once at load. The order matters: entries first, then hook subscriptions, then the
        /// installs, then the menu, which reads the entries.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // MelonPreferences loads values already saved under these identifiers. The second
            // argument of each CreateEntry is used only when nothing is stored for that key.
            _prefs = MelonPreferences.CreateCategory(CategoryName, "Ralnoza");
            _enabled = _prefs.CreateEntry("Enabled", true);
            // The identifier strings are the keys in the saved file. If one is renamed, that
            // setting starts again from its default, because the saved value stays under the old
            // key.
            _bodyRecoilEnabled = _prefs.CreateEntry("BodyRecoilEnabledV1", false);
            _bodyRecoilImpulse = _prefs.CreateEntry("BodyRecoilImpulseV1", 0.8f);
            _damageVisionEffects = _prefs.CreateEntry("DamageVisionEffects", true);
            _damageHearingEffects = _prefs.CreateEntry("DamageHearingEffectsV2", false);
            _damageForMaxVision = _prefs.CreateEntry("DamageForMaximumVisionEffects", 80f);
            _visionFadeSeconds = _prefs.CreateEntry("VisionFadeSecondsAfterFullHealth", 8f);
            _vignetteStrength = _prefs.CreateEntry("DamageVignetteStrength", 0.75f);
            _bloodScreenStrength = _prefs.CreateEntry("BloodScreenStrength", 0.8f);
            _earRingVolume = _prefs.CreateEntry("EarRingVolume", 0.025f);
            _impactBloodEnabled = _prefs.CreateEntry("BloodOnHandsAndWeapons", true);
            _impactBloodMinimumDamage = _prefs.CreateEntry("ImpactBloodMinimumDamage", 2f);
            _impactBloodLifetime = _prefs.CreateEntry("ImpactBloodMarkLifetime", 45f);
            _impactBloodMarkSize = _prefs.CreateEntry("ImpactBloodMarkSize", 0.035f);
            _impactBloodRange = _prefs.CreateEntry("ImpactBloodHeldItemRange", 0.85f);
            _maximumImpactBloodMarks = _prefs.CreateEntry("MaximumImpactBloodMarks", 48);
            _limbInjuries = _prefs.CreateEntry("LocalizedLimbInjuriesV4", true);
            _bloodEffects = _prefs.CreateEntry("BleedingEffects", true);
            _woundMarks = _prefs.CreateEntry("WoundMarks", true);
            _stumpGoreEnabled = _prefs.CreateEntry("VisibleStumpGoreV1", true);
            _restoreAtFullHealth = _prefs.CreateEntry("RestoreInjuriesAtFullHealth", true);
            _hideHeadOnSevere = _prefs.CreateEntry("HideHeadOnSevereHit", true);
            _hideLimbPartsOnSevere = _prefs.CreateEntry("HideLimbPartOnSevereHit", true);
            _fingerInjuriesEnabled = _prefs.CreateEntry("FingerInjuryVisualsV1", true);
            _invertLimbSides = _prefs.CreateEntry("InvertLeftRightLimbHitsV2", false);
            _limpAfterHits = _prefs.CreateEntry("LimbWeakAfterHitsV1", 1);
            _breakAfterHits = _prefs.CreateEntry("LimbBreakAfterHitsV1", 2);
            _limbBreakDamageThreshold = _prefs.CreateEntry("LimbBreakDamageThresholdV1", 24f);
            _limpDuration = _prefs.CreateEntry("LimbWeakDurationSecondsV1", 12f);
            _limbDamageLimpPhysics = _prefs.CreateEntry("LocalizedLimbDamagePhysicsV2", true);
            _brokenLimbRecoveryDelay = _prefs.CreateEntry("BrokenLimbRecoveryDelayV2", 10f);
            _brokenLimbRecoveryDuration = _prefs.CreateEntry("BrokenLimbRecoveryBlendSecondsV1", 2f);
            _severeThreshold = _prefs.CreateEntry("CatastrophicDamageThreshold", 70f);
            _injuryDuration = _prefs.CreateEntry("InjuryDurationSeconds", 10f);
            _bleedIntensity = _prefs.CreateEntry("BleedingIntensity", 1f);
            _severeBleedMultiplier = _prefs.CreateEntry("CatastrophicBleedMultiplier", 2.5f);
            _woundLifetime = _prefs.CreateEntry("WoundLifetimeSeconds", 12f);
            _woundMarkSize = _prefs.CreateEntry("WoundMarkSize", 0.018f);
            _woundMarkFadeSeconds = _prefs.CreateEntry("WoundMarkFadeAfterRegenSecondsV1", 2.5f);
            _headHideThreshold = _prefs.CreateEntry("HeadHideDamageThresholdV3", 75f);
            _limbPartHideThreshold = _prefs.CreateEntry("LimbPartHideDamageThresholdV5", 35f);
            _fingerBreakThreshold = _prefs.CreateEntry("FingerBreakDamageThresholdV2", 10f);
            _handHideThreshold = _prefs.CreateEntry("HandHideDamageThresholdV2", 28f);
            _wholeLimbHideThreshold = _prefs.CreateEntry("WholeLimbHideDamageThresholdV3", 65f);
            _wholeLimbLossEnabled = _prefs.CreateEntry("WholeLimbLossEnabledV1", true);
            _maxWounds = _prefs.CreateEntry("MaximumWoundMarks", 20);
            _maximumBloodBurstsPerFrame = _prefs.CreateEntry("MaximumBloodBurstsPerFrame", 6);
            // Aim assist is created disabled. AimAssistEnabled also requires the master switch.
            _aimAssistEnabled = _prefs.CreateEntry("NpcAimAssistEnabled", false);
            _aimAssistStrength = _prefs.CreateEntry("NpcAimAssistStrengthV4", 0.92f);
            _aimAssistCone = _prefs.CreateEntry("NpcAimAssistConeDegreesV4", 26f);
            _aimAssistRange = _prefs.CreateEntry("NpcAimAssistRangeMetersV5", 500f);
            _aimAssistHeadPoint = _prefs.CreateEntry("AimAssistHeadPointV1", false);
            _aimAssistDotEnabled = _prefs.CreateEntry("AimAssistDotEnabledV2", true);
            _aimAssistDistanceTextEnabled = _prefs.CreateEntry("AimAssistDistanceTextEnabledV1", true);
            _aimAssistDistanceTextPosition = _prefs.CreateEntry("AimAssistDistanceTextPositionV1", 1);
            _aimAssistDistanceSizeStrength = _prefs.CreateEntry("AimAssistDistanceSizeStrengthV1", 0.5f);
            _aimAssistDotRed = _prefs.CreateEntry("AimAssistDotRedV1", 1f);
            _aimAssistDotGreen = _prefs.CreateEntry("AimAssistDotGreenV1", 0.85f);
            _aimAssistDotBlue = _prefs.CreateEntry("AimAssistDotBlueV1", 0.05f);
            _aimAssistDotOpacity = _prefs.CreateEntry("AimAssistDotOpacityV1", 0.9f);
            _aimAssistDotSize = _prefs.CreateEntry("AimAssistDotSizeV1", 1f);
            _aimAssistDotShape = _prefs.CreateEntry("AimAssistDotShapeV1", 0);
            _aimAssistDotColorPreset = _prefs.CreateEntry("AimAssistDotColorPresetV2", 0);
            _aimAssistDotSurfaceOffset = _prefs.CreateEntry("AimAssistDotSurfaceOffsetV2", 0.35f);
            _aimAssistDistanceTextOffset = _prefs.CreateEntry("AimAssistDistanceTextOffsetV1", 2.2f);
            _severedBleedDuration = _prefs.CreateEntry("SeveredLimbViolentBleedSecondsV1", 10f);
            _boneProtrusionChance = _prefs.CreateEntry("StumpBoneProtrusionChanceV1", 35f);
            _soundEffectsEnabled = _prefs.CreateEntry("NetworkedInjurySoundsV1", true);
            _impactSoundVolume = _prefs.CreateEntry("InjurySoundVolumeV2", 0.9f);
            _aimLockSoundEnabled = _prefs.CreateEntry("AimLockSoundEnabledV1", true);
            _aimLockSoundVolume = _prefs.CreateEntry("AimLockSoundVolumeV2", 0.36f);
            _nightVisionEnabled = _prefs.CreateEntry("NightVisionEnabledV1", false);
            _nightVisionBinding = _prefs.CreateEntry("NightVisionControllerBindingV1", 2);
            _nightVisionRange = _prefs.CreateEntry("NightVisionLightRangeV1", 18f);
            _nightVisionPower = _prefs.CreateEntry("NightVisionLightPowerV1", 2.2f);
            _nightVisionGreen = _prefs.CreateEntry("NightVisionGreenOverlayV1", 0.07f);
            // Subscribed only after every entry exists, so the handlers' first reads find assigned
            // entries.
            Hooking.OnPlayerDamageReceived += OnPlayerDamage;
            Hooking.OnPlayerResurrected += OnPlayerResurrected;
            // Several subsystems each subscribe their own cleanup to OnLevelUnloaded. C# multicast
            // events call them in subscription order, ending with DamageHooks.ResetInjuries.
            Hooking.OnLevelUnloaded += BloodTransfer.ClearKillTracking;
            Hooking.OnLevelUnloaded += DamageHooks.ClearKillTracking;
            Hooking.OnPostFireGun += BodyRecoil.OnPostFireGun;
            // The lambda discards the avatar argument, because ResetInjuries takes no parameters.
            // The same reset also runs from ClearStaleInjuriesAfterAvatarLoad when the avatar
            // instance changes.
            Hooking.OnSwitchAvatarPostfix += _ => DamageHooks.ResetInjuries();
            Hooking.OnLevelUnloaded += AudioFeedback.Clear;
            Hooking.OnLevelUnloaded += TeamIndicator.Clear;
            Hooking.OnLevelUnloaded += NightVision.Clear;
            Hooking.OnLevelUnloaded += TraumaEffects.Clear;
            Hooking.OnLevelUnloaded += DamageHooks.ResetInjuries;
            // Each install has its own try block, so a failure in one still lets the others and
            // the menu set up. The Fusion sync failure is logged as a warning; the other two are
            // logged as errors.
            try
            {
                FusionLimbSync.Install();
            }
            catch (System.Exception syncException)
            {
                LoggerInstance.Warning($"Fusion limb-state sync could not be registered: {syncException.Message}");
            }

            try
            {
                DamageHooks.Install();
            }
            catch (System.Exception hookException)
            {
                LoggerInstance.Error($"Localized injury hook could not be installed: {hookException.Message}");
            }

            try
            {
                BloodTransfer.Install();
            }
            catch (System.Exception hitboxException)
            {
                LoggerInstance.Error($"Impact blood transfer hooks could not be installed: {hitboxException.Message}");
            }

            // Must follow entry creation, because SetupMenu dereferences every entry with ! and
            // reads its Value.
            SetupMenu();
            LoggerInstance.Msg("Loaded. BoneLib is required for BoneMenu and player hooks.");
        }

        /// <summary>
        /// Builds the root page, plus sub-pages for body recoil, night vision and sound. Each
        /// control starts at the entry's current value and writes back through Set, which saves at
        /// once. Some toggles also call into DamageHooks so the visible state matches the new
        /// setting straight away.
        /// </summary>
        private static void SetupMenu()
        {
            Page page = Page.Root.CreatePage(CategoryName, Color.cyan);
            // Routed through SetEnabled rather than Set so that switching the mod off also clears
            // the subsystems. The ?? false covers a null entry.
            page.CreateBool("Enabled", Color.white, _enabled?.Value ?? false, SetEnabled);

            Page bodyRecoil = page.CreatePage("Body recoil", Color.yellow);
            bodyRecoil.CreateBool(
                "Apply recoil to body (off by default)",
                Color.white,
                _bodyRecoilEnabled!.Value,
                v => Set(_bodyRecoilEnabled!, v));

            // BoneLib's CreateFloat arguments after the value are step, minimum and maximum. Here
            // the default 0.8 moves in 0.1 steps between 0 and 3, the same range BodyRecoilImpulse
            // clamps to.
            bodyRecoil.CreateFloat(
                "Body recoil impulse per shot (N·s)",
                Color.white,
                _bodyRecoilImpulse!.Value,
                0.1f,
                0.0f,
                3.0f,
                v => Set(_bodyRecoilImpulse!, v));

            page.CreateBool("Damage vision effects", Color.white, _damageVisionEffects!.Value, v => Set(_damageVisionEffects!, v));
            page.CreateBool("Local tinnitus effect (no volume reduction)", Color.white, _damageHearingEffects!.Value, v => Set(_damageHearingEffects!, v));
            page.CreateFloat("Damage for maximum screen effects", Color.white, _damageForMaxVision!.Value, 1.0f, 10.0f, 250.0f, v => Set(_damageForMaxVision!, v));
            page.CreateFloat("Screen effect fade time (seconds)", Color.white, _visionFadeSeconds!.Value, 0.5f, 1.0f, 30.0f, v => Set(_visionFadeSeconds!, v));
            // After storing the value, the callback also calls TraumaEffects.MarkTextureDirty. The
            // blood-screen strength below does the same, while the other screen settings only
            // store their value.
            page.CreateFloat("Damage vignette strength", Color.white, _vignetteStrength!.Value, 0.05f, 0.0f, 1.0f, v =>
            {
                Set(_vignetteStrength!, v);
                TraumaEffects.MarkTextureDirty();
            });
            page.CreateFloat("Blood on screen strength", Color.white, _bloodScreenStrength!.Value, 0.05f, 0.0f, 1.0f, v =>
            {
                Set(_bloodScreenStrength!, v);
                TraumaEffects.MarkTextureDirty();
            });
            page.CreateFloat("Ear ringing volume", Color.white, _earRingVolume!.Value, 0.002f, 0.0f, 0.08f, v => Set(_earRingVolume!, v));
            Page nightVision = page.CreatePage("Night vision", Color.green);
            nightVision.CreateBool("Enable night vision", Color.white, _nightVisionEnabled!.Value, SetNightVisionEnabled);
            // An int slider from 0 to 12 in steps of 1. The codes are spelled out in the label
            // because the stored value is only a number.
            nightVision.CreateInt("Controller toggle (0 off; 1-3 left stick/primary/secondary; 4-6 right stick/primary/secondary; 7-8 left grip/trigger; 9-10 right grip/trigger; 11-12 left/right menu)", Color.white, _nightVisionBinding!.Value, 1, 0, 12, v => Set(_nightVisionBinding!, v));
            nightVision.CreateFloat("Illumination range (meters)", Color.white, _nightVisionRange!.Value, 1.0f, 5.0f, 45.0f, v => Set(_nightVisionRange!, v));
            nightVision.CreateFloat("Green light power", Color.white, _nightVisionPower!.Value, 0.1f, 0.2f, 5.0f, v => Set(_nightVisionPower!, v));
            nightVision.CreateFloat("Green lens tint", Color.white, _nightVisionGreen!.Value, 0.01f, 0.0f, 0.25f, v => Set(_nightVisionGreen!, v));
            page.CreateBool("Blood on punching hands and held items", Color.white, _impactBloodEnabled!.Value, v => Set(_impactBloodEnabled!, v));
            page.CreateFloat("Minimum damage for item blood", Color.white, _impactBloodMinimumDamage!.Value, 0.5f, 0.0f, 30.0f, v => Set(_impactBloodMinimumDamage!, v));
            page.CreateFloat("Impact blood mark lifetime (seconds)", Color.white, _impactBloodLifetime!.Value, 1.0f, 5.0f, 180.0f, v => Set(_impactBloodLifetime!, v));
            page.CreateFloat("Impact blood mark size", Color.white, _impactBloodMarkSize!.Value, 0.002f, 0.01f, 0.1f, v => Set(_impactBloodMarkSize!, v));
            page.CreateFloat("Held item blood transfer range", Color.white, _impactBloodRange!.Value, 0.05f, 0.2f, 1.5f, v => Set(_impactBloodRange!, v));
            page.CreateInt("Maximum impact blood marks", Color.white, _maximumImpactBloodMarks!.Value, 1, 1, 100, v => Set(_maximumImpactBloodMarks!, v));
            // Switching limb physics off resets injuries immediately. Switching it on only stores
            // the value. The visuals toggle on the next line works the same way.
            page.CreateBool("Limb limp/break physics after damage (hit limb only)", Color.white, _limbDamageLimpPhysics!.Value, v => { Set(_limbDamageLimpPhysics!, v); if (!v) DamageHooks.ResetInjuries(); });
            page.CreateBool("Localized injury visuals", Color.white, _limbInjuries!.Value, v => { Set(_limbInjuries!, v); if (!v) DamageHooks.ResetInjuries(); });
            page.CreateBool("Bleeding effects", Color.white, _bloodEffects!.Value, v => Set(_bloodEffects!, v));
            page.CreateBool("Visible wound marks", Color.white, _woundMarks!.Value, v => Set(_woundMarks!, v));
            page.CreateBool("Red gore on missing-part stumps", Color.white, _stumpGoreEnabled!.Value, v => Set(_stumpGoreEnabled!, v));
            page.CreateBool("Restore at full health", Color.white, _restoreAtFullHealth!.Value, v => Set(_restoreAtFullHealth!, v));
            page.CreateBool("Hide head after severe hit", Color.white, _hideHeadOnSevere!.Value, v => Set(_hideHeadOnSevere!, v));
            // Switching off restores all parts through DamageHooks.RestoreAllParts. Switching on
            // only stores the value.
            page.CreateBool("Hide damaged limb section", Color.white, _hideLimbPartsOnSevere!.Value, v => { Set(_hideLimbPartsOnSevere!, v); if (!v) DamageHooks.RestoreAllParts(); });
            page.CreateBool("Allow whole arm, leg, head, and core loss", Color.white, _wholeLimbLossEnabled!.Value, v => Set(_wholeLimbLossEnabled!, v));
            // Switching finger visuals off calls DamageHooks.RestoreDigitInjuries. Switching on
            // only stores.
            page.CreateBool("Finger injury visuals", Color.white, _fingerInjuriesEnabled!.Value, v =>
            {
                Set(_fingerInjuriesEnabled!, v);
                if (!v) DamageHooks.RestoreDigitInjuries();
            });
            // Unlike the toggles above, this resets injuries on every change, in both directions.
            page.CreateBool("Invert left/right hit-side mapping", Color.white, _invertLimbSides!.Value, v =>
            {
                Set(_invertLimbSides!, v);
                DamageHooks.ResetInjuries();
            });
            // The minimum of 1 here matches the clamp in LimpAfterHits.
            page.CreateInt("Hits to weaken a limb", Color.white, _limpAfterHits!.Value, 1, 1, 10, v => Set(_limpAfterHits!, v));
            // The slider lets break equal or fall below weaken. BreakAfterHits corrects that when
            // read: with weaken 4 and break 3, the property returns 5.
            page.CreateInt("Hits to break a limb", Color.white, _breakAfterHits!.Value, 1, 2, 10, v => Set(_breakAfterHits!, v));
            page.CreateFloat("Accumulated damage to break a limb", Color.white, _limbBreakDamageThreshold!.Value, 1.0f, 5.0f, 200.0f, v => Set(_limbBreakDamageThreshold!, v));
            page.CreateFloat("Weak limb duration (seconds)", Color.white, _limpDuration!.Value, 0.5f, 1.0f, 60.0f, v => Set(_limpDuration!, v));
            page.CreateFloat("Broken limb hold before recovery (seconds)", Color.white, _brokenLimbRecoveryDelay!.Value, 0.5f, 0.0f, 30.0f, v => Set(_brokenLimbRecoveryDelay!, v));
            page.CreateFloat("Broken limb recovery blend (seconds)", Color.white, _brokenLimbRecoveryDuration!.Value, 0.25f, 0.25f, 10.0f, v => Set(_brokenLimbRecoveryDuration!, v));
            page.CreateFloat("Damage for catastrophic injury", Color.white, _severeThreshold!.Value, 1.0f, 10.0f, 300.0f, v => Set(_severeThreshold!, v));
            page.CreateFloat("Head damage to hide head", Color.white, _headHideThreshold!.Value, 1.0f, 10.0f, 300.0f, v => Set(_headHideThreshold!, v));
            page.CreateFloat("Damage to remove a limb section", Color.white, _limbPartHideThreshold!.Value, 1.0f, 10.0f, 300.0f, v => Set(_limbPartHideThreshold!, v));
            page.CreateFloat("Accumulated hand damage to hide hand", Color.white, _handHideThreshold!.Value, 1.0f, 5.0f, 150.0f, v => Set(_handHideThreshold!, v));
            page.CreateFloat("Accumulated finger damage to hide finger", Color.white, _fingerBreakThreshold!.Value, 1.0f, 1.0f, 100.0f, v => Set(_fingerBreakThreshold!, v));
            page.CreateFloat("Damage to remove whole arm, leg, or torso section", Color.white, _wholeLimbHideThreshold!.Value, 1.0f, 10.0f, 300.0f, v => Set(_wholeLimbHideThreshold!, v));
            page.CreateFloat("Injury timer (seconds)", Color.white, _injuryDuration!.Value, 1.0f, 1.0f, 60.0f, v => Set(_injuryDuration!, v));
            page.CreateFloat("Bleeding intensity", Color.white, _bleedIntensity!.Value, 0.1f, 0.1f, 3.0f, v => Set(_bleedIntensity!, v));
            // The 1–12 range matches the clamp in MaximumBloodBurstsPerFrame.
            page.CreateInt("Blood particle burst budget", Color.white, _maximumBloodBurstsPerFrame!.Value, 1, 1, 12, v => Set(_maximumBloodBurstsPerFrame!, v));
            page.CreateFloat("Catastrophic bleed multiplier", Color.white, _severeBleedMultiplier!.Value, 0.1f, 1.0f, 5.0f, v => Set(_severeBleedMultiplier!, v));
            page.CreateFloat("Violent stump bleed duration (seconds)", Color.white, _severedBleedDuration!.Value, 1f, 1f, 30f, v => Set(_severedBleedDuration!, v));
            page.CreateFloat("Chance of bone protruding from a lost part (%)", Color.white, _boneProtrusionChance!.Value, 5f, 0f, 100f, v => Set(_boneProtrusionChance!, v));
            page.CreateFloat("Wound lifetime (seconds)", Color.white, _woundLifetime!.Value, 1.0f, 1.0f, 60.0f, v => Set(_woundLifetime!, v));
            page.CreateFloat("Wound mark size", Color.white, _woundMarkSize!.Value, 0.002f, 0.005f, 0.06f, v => Set(_woundMarkSize!, v));
            page.CreateFloat("Wound mark fade after regeneration (seconds)", Color.white, _woundMarkFadeSeconds!.Value, 0.25f, 0.5f, 10.0f, v => Set(_woundMarkFadeSeconds!, v));
            page.CreateInt("Maximum visible wounds", Color.white, _maxWounds!.Value, 1, 1, 50, v => Set(_maxWounds!, v));
            Page soundMenu = page.CreatePage("Sound effects", Color.yellow);
            soundMenu.CreateBool("Play impact and limb injury sounds", Color.white, _soundEffectsEnabled!.Value, v => Set(_soundEffectsEnabled!, v));
            soundMenu.CreateFloat("Impact sound volume", Color.white, _impactSoundVolume!.Value, 0.05f, 0.0f, 1.0f, v => Set(_impactSoundVolume!, v));
        }

        /// <summary>
        /// Every menu callback ends here, so each slider step or toggle writes the whole category
        /// to disk immediately. If _prefs is still null, the value changes in memory only.
        /// </summary>
        private static void Set<T>(MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            _prefs?.SaveToFile(false);
        }

        /// <summary>
        /// Turning the mod off clears the screen effects, audio, impact blood and injuries at once.
        /// Turning it on only stores the value; the systems resume on their next tick in OnUpdate.
        /// </summary>
        private static void SetEnabled(bool value)
        {
            Set(_enabled!, value);
            if (!value)
            {
                TraumaEffects.Clear();
                AudioFeedback.Clear();
                BloodTransfer.Clear();
                DamageHooks.ResetInjuries();
            }
        }

        /// <summary>
        /// Internal, so code outside this class can switch night vision and have the choice saved
        /// the same way the menu does.
        /// </summary>
        internal static void SetNightVisionEnabled(bool value) => Set(_nightVisionEnabled!, value);

        /// <summary>
        /// Each subsystem is ticked inside its own try/catch, so an exception in one still lets the
        /// rest run that frame.
        /// </summary>
        public override void OnUpdate()
        {
            // These two run before the master-switch check, so teammate indicators and remote
            // injury visuals keep updating while the mod is disabled.
            try { TeamIndicator.Tick(); } catch (System.Exception ex) { LogUpdateFailure(ref _loggedTeamUpdateFailure, "teammate indicators", ex); }
            try { DamageHooks.TickRemoteInjuries(); } catch (System.Exception ex) { LogUpdateFailure(ref _loggedRemoteInjuryUpdateFailure, "remote injury visuals", ex); }

            // Read once and reused below. It can be null, for example before a rig exists.
            RigManager? rig = Player.RigManager;
            // Night vision also runs while disabled. It receives the master flag as an argument
            // instead of being skipped.
            try { NightVision.Tick(Player.Head, _enabled!.Value); } catch (System.Exception ex) { LogUpdateFailure(ref _loggedNightVisionUpdateFailure, "night vision", ex); }
            try
            {
                // Runs before the master-switch check, so an avatar change is still noticed and
                // reset while the mod is off.
                ClearStaleInjuriesAfterAvatarLoad(rig);
            }
            catch (System.Exception injuryException)
            {
                MelonLogger.Warning($"Avatar injury cleanup skipped safely: {injuryException.Message}");
            }

            // While disabled, trauma effects and impact blood are cleared every frame. The method
            // then returns before any of the three ticks below.
            if (!_enabled!.Value)
            {
                TraumaEffects.Clear();
                BloodTransfer.Clear();
                return;
            }
            // With no rig, TraumaEffects.Update still runs and receives null health.
            try { TraumaEffects.Update(rig != null ? rig.health : null, Player.Head); } catch (System.Exception ex) { LogUpdateFailure(ref _loggedTraumaUpdateFailure, "damage screen effects", ex); }
            try { BloodTransfer.Tick(); } catch (System.Exception ex) { LogUpdateFailure(ref _loggedBloodUpdateFailure, "impact blood", ex); }
            // The injury tick needs rig.health, so it is skipped entirely when there is no rig.
            if (rig != null) { try { DamageHooks.Tick(rig.health); } catch (System.Exception ex) { LogUpdateFailure(ref _loggedInjuryUpdateFailure, "injury recovery", ex); } }
        }

        /// <summary>
        /// Takes the flag by ref, so one helper can serve every subsystem. It writes the warning
        /// and flips that subsystem's own flag, and later failures are silent.
        /// </summary>
        private static void LogUpdateFailure(ref bool alreadyLogged, string subsystem, System.Exception error)
        {
            if (alreadyLogged) return;
            MelonLogger.Warning($"Ralnoza isolated an update error in {subsystem}: {error.Message}");
            alreadyLogged = true;
        }

        /// <summary>
        /// Feeds damage on the local player into the screen effects.
        /// </summary>
        private static void OnPlayerDamage(RigManager rig, float damage)
        {
            // Ignores damage while disabled or before initialization (the ?. makes a null entry
            // fail the check). It also ignores damage to any rig other than the local
            // Player.RigManager, and zero or negative amounts, so a damage value of 0 registers
            // nothing.
            if (_enabled?.Value != true || rig == null || rig != Player.RigManager || damage <= 0.0f) return;
            TraumaEffects.RegisterDamage(damage);
        }

        /// <summary>
        /// Only the local player's resurrection clears injuries. Resurrection of other rigs is
        /// ignored.
        /// </summary>
        private static void OnPlayerResurrected(RigManager rig)
        {
            if (rig != null && rig == Player.RigManager) DamageHooks.ResetInjuries();
        }


        /// <summary>
        /// A per-frame check that resets injuries once for each new avatar instance, alongside the
        /// reset on BoneLib's avatar-switch event.
        /// </summary>
        private static void ClearStaleInjuriesAfterAvatarLoad(RigManager? rig)
        {
            // If the avatar or health is not ready yet, the method returns without storing any ID,
            // so the check runs again next frame.
            if (rig == null || rig.avatar == null || rig.health == null) return;

            int avatarId = rig.avatar.GetInstanceID();
            // Example: the first avatar has ID 5120, so it resets and stores 5120, and later
            // frames return here. A new avatar with ID −880 triggers one more reset. Only the last
            // ID is kept, so switching back to an earlier avatar object resets again.
            if (avatarId == 0 || avatarId == _lastCleanedAvatarId) return;

            // The ID is stored before the reset, so if ResetInjuries throws, it is not retried for
            // the same avatar.
            _lastCleanedAvatarId = avatarId;
            try
            {
                DamageHooks.ResetInjuries();
            }
            catch (System.Exception injuryException)
            {
                MelonLogger.Warning($"Could not clear stale limb weakness after avatar load: {injuryException.Message}");
            }
        }

        /// <summary>
        /// Most gates below AND the master switch with their own option. Each == true makes a null
        /// entry read as false.
        /// </summary>
        internal static bool InjuriesEnabled => _enabled?.Value == true && _limbInjuries?.Value == true;
        internal static bool LimbDamageLimpPhysicsEnabled => _enabled?.Value == true && _limbDamageLimpPhysics?.Value == true;
        /// <summary>
        /// True when either the injury visuals or the limb physics are on, so injury state is
        /// tracked if either feature needs it.
        /// </summary>
        internal static bool InjuryStateTrackingEnabled => InjuriesEnabled || LimbDamageLimpPhysicsEnabled;
        internal static bool BleedingEnabled => _enabled?.Value == true && _bloodEffects?.Value == true;
        internal static bool WoundMarksEnabled => _enabled?.Value == true && _woundMarks?.Value == true;
        /// <summary>
        /// These four and InvertLimbSides read only their own option, without the master switch or
        /// the injury toggle.
        /// </summary>
        internal static bool RestoreAtFullHealth => _restoreAtFullHealth?.Value == true;
        internal static bool HideHeadOnSevere => _hideHeadOnSevere?.Value == true;
        internal static bool HideLimbPartsOnSevere => _hideLimbPartsOnSevere?.Value == true;
        /// <summary>
        /// InjuriesEnabled already includes the master switch. The result is true only when the
        /// master switch, injury visuals and whole-limb loss are all on.
        /// </summary>
        internal static bool WholeLimbLossEnabled => _enabled?.Value == true && InjuriesEnabled && _wholeLimbLossEnabled?.Value == true;
        /// <summary>
        /// Finger visuals need the injury visuals gate as well as their own option.
        /// </summary>
        internal static bool FingerInjuriesEnabled => InjuriesEnabled && _fingerInjuriesEnabled?.Value == true;
        internal static bool InvertLimbSides => _invertLimbSides?.Value == true;
        /// <summary>
        /// Clamps to 1–10, with 1 as the fallback when the entry is null.
        /// </summary>
        internal static int LimpAfterHits => Mathf.Clamp(_limpAfterHits?.Value ?? 1, 1, 10);
        /// <summary>
        /// Break is always at least one above weaken. With weaken 10 and break 10, this returns 11,
        /// the only way it can exceed 10.
        /// </summary>
        internal static int BreakAfterHits => Mathf.Max(LimpAfterHits + 1, Mathf.Clamp(_breakAfterHits?.Value ?? 2, 2, 10));
        /// <summary>
        /// Most numeric properties clamp to the same range as their menu slider, so a hand-edited
        /// preferences file cannot push them outside it.
        /// </summary>
        internal static float LimbBreakDamageThreshold => Mathf.Clamp(_limbBreakDamageThreshold?.Value ?? 24f, 5f, 200f);
        internal static float LimpDuration => Mathf.Clamp(_limpDuration?.Value ?? 12f, 1f, 60f);
        internal static float BrokenLimbRecoveryDelay => Mathf.Clamp(_brokenLimbRecoveryDelay?.Value ?? 10f, 0f, 30f);
        internal static float BrokenLimbRecoveryDuration => Mathf.Clamp(_brokenLimbRecoveryDuration?.Value ?? 2f, 0.25f, 10f);
        /// <summary>
        /// Passed through without a clamp. In this file only the menu's 10–300 range limits it, and
        /// the next four unclamped properties and MaxWounds work the same way.
        /// </summary>
        internal static float SevereThreshold => _severeThreshold?.Value ?? 70.0f;
        internal static float HeadHideThreshold => Mathf.Clamp(_headHideThreshold?.Value ?? 75f, 5f, 300f);
        internal static float LimbPartHideThreshold => Mathf.Clamp(_limbPartHideThreshold?.Value ?? 35f, 5f, 300f);
        internal static float FingerBreakThreshold => Mathf.Clamp(_fingerBreakThreshold?.Value ?? 10f, 1f, 100f);
        internal static float HandHideThreshold => Mathf.Clamp(_handHideThreshold?.Value ?? 28f, 5f, 150f);
        internal static float WholeLimbHideThreshold => Mathf.Clamp(_wholeLimbHideThreshold?.Value ?? 65f, 10f, 300f);
        /// <summary>
        /// Like SevereThreshold, this and the next four properties are passed through without a
        /// clamp.
        /// </summary>
        internal static float InjuryDuration => _injuryDuration?.Value ?? 10.0f;
        internal static float BleedIntensity => _bleedIntensity?.Value ?? 1.0f;
        internal static float SevereBleedMultiplier => _severeBleedMultiplier?.Value ?? 2.5f;
        internal static float WoundLifetime => _woundLifetime?.Value ?? 12.0f;
        internal static float WoundMarkSize => _woundMarkSize?.Value ?? 0.018f;
        /// <summary>
        /// Clamped to 0.5–10 seconds, matching the menu slider.
        /// </summary>
        internal static float WoundMarkFadeAfterRegenSeconds => Mathf.Clamp(_woundMarkFadeSeconds?.Value ?? 2.5f, 0.5f, 10f);
        internal static int MaximumBloodBurstsPerFrame => Mathf.Clamp(_maximumBloodBurstsPerFrame?.Value ?? 6, 1, 12);
        /// <summary>
        /// Passed through without a clamp, like SevereThreshold; only the menu's 1–50 range limits
        /// it here.
        /// </summary>
        internal static int MaxWounds => _maxWounds?.Value ?? 20;
        internal static bool Enabled => _enabled?.Value == true;
        /// <summary>
        /// Recoil needs both the master switch and its own option, which defaults to off.
        /// </summary>
        internal static bool BodyRecoilEnabled
            => _enabled?.Value == true && _bodyRecoilEnabled?.Value == true;

        internal static float BodyRecoilImpulse
            => Mathf.Clamp(_bodyRecoilImpulse?.Value ?? 0.8f, 0f, 3f);
        /// <summary>
        /// Neither screen-effect flag includes the master switch. While the mod is disabled,
        /// OnUpdate returns before TraumaEffects.Update runs.
        /// </summary>
        internal static bool DamageVisionEffectsEnabled => _damageVisionEffects?.Value == true;
        internal static bool DamageHearingEffectsEnabled => _damageHearingEffects?.Value == true;
        internal static bool SoundEffectsEnabled => _enabled?.Value == true && _soundEffectsEnabled?.Value == true;
        /// <summary>
        /// Clamp01 keeps the volume in the 0–1 range of the menu slider.
        /// </summary>
        internal static float ImpactSoundVolume => Mathf.Clamp01(_impactSoundVolume?.Value ?? 0.9f);
        internal static bool AimLockSoundEnabled => _enabled?.Value == true && _aimLockSoundEnabled?.Value == true;
        /// <summary>
        /// The upper bound is 0.8, not 1.
        /// </summary>
        internal static float AimLockSoundVolume => Mathf.Clamp(_aimLockSoundVolume?.Value ?? 0.36f, 0f, 0.8f);
        /// <summary>
        /// Only the saved preference. The master switch reaches night vision separately, as the
        /// second argument to NightVision.Tick.
        /// </summary>
        internal static bool NightVisionRequested => _nightVisionEnabled?.Value == true;
        internal static int NightVisionBinding => Mathf.Clamp(_nightVisionBinding?.Value ?? 2, 0, 12);
        internal static float NightVisionRange => Mathf.Clamp(_nightVisionRange?.Value ?? 18f, 5f, 45f);
        internal static float NightVisionPower => Mathf.Clamp(_nightVisionPower?.Value ?? 2.2f, 0.2f, 5f);
        internal static float NightVisionGreen => Mathf.Clamp(_nightVisionGreen?.Value ?? 0.07f, 0f, 0.25f);
        /// <summary>
        /// Only a lower bound: a stored 0 reads as 1. There is no upper limit here.
        /// </summary>
        internal static float DamageForMaxVision => Mathf.Max(1.0f, _damageForMaxVision?.Value ?? 80.0f);
        /// <summary>
        /// Only a lower bound of half a second.
        /// </summary>
        internal static float VisionFadeSeconds => Mathf.Max(0.5f, _visionFadeSeconds?.Value ?? 8.0f);
        internal static float VignetteStrength => Mathf.Clamp01(_vignetteStrength?.Value ?? 0.75f);
        internal static float BloodScreenStrength => Mathf.Clamp01(_bloodScreenStrength?.Value ?? 0.8f);
        internal static float EarRingVolume => Mathf.Clamp(_earRingVolume?.Value ?? 0.025f, 0.0f, 0.08f);
        internal static bool ImpactBloodEnabled => _enabled?.Value == true && _impactBloodEnabled?.Value == true;
        /// <summary>
        /// Negative values read as 0. There is no upper bound.
        /// </summary>
        internal static float ImpactBloodMinimumDamage => Mathf.Max(0.0f, _impactBloodMinimumDamage?.Value ?? 2.0f);
        internal static float ImpactBloodLifetime => Mathf.Clamp(_impactBloodLifetime?.Value ?? 45.0f, 5.0f, 180.0f);
        internal static float ImpactBloodMarkSize => Mathf.Clamp(_impactBloodMarkSize?.Value ?? 0.035f, 0.01f, 0.1f);
        internal static float ImpactBloodRange => Mathf.Clamp(_impactBloodRange?.Value ?? 0.85f, 0.2f, 1.5f);
        internal static int MaximumImpactBloodMarks => Mathf.Clamp(_maximumImpactBloodMarks?.Value ?? 48, 1, 100);
        /// <summary>
        /// Aim assist needs the master switch and its own option, which defaults to off.
        /// </summary>
        internal static bool AimAssistEnabled => _enabled?.Value == true && _aimAssistEnabled?.Value == true;
        internal static float NpcAimAssistStrength => Mathf.Clamp(_aimAssistStrength?.Value ?? 0.92f, 0.05f, 0.98f);
        internal static float NpcAimAssistCone => Mathf.Clamp(_aimAssistCone?.Value ?? 26f, 1f, 60f);
        internal static float NpcAimAssistRange => Mathf.Clamp(_aimAssistRange?.Value ?? 500f, 5f, 1000f);
        internal static bool AimAssistHeadPoint => _aimAssistHeadPoint?.Value == true;
        /// <summary>
        /// Written as != false, so a null entry reads as true. This is the opposite of the == true
        /// gates above, and it matches this entry's default.
        /// </summary>
        internal static bool AimAssistDotEnabled => _aimAssistDotEnabled?.Value != false;
        /// <summary>
        /// Builds the dot colour from a preset number, with the opacity entry as alpha for every
        /// preset.
        /// </summary>
        internal static Color AimAssistDotColor
        {
            get
            {
                float alpha = Mathf.Clamp01(_aimAssistDotOpacity?.Value ?? 0.9f);
                // Out-of-range presets clamp to the nearest end: 9 becomes 6, the custom colour,
                // and −2 becomes 0, the default case.
                switch (Mathf.Clamp(_aimAssistDotColorPreset?.Value ?? 0, 0, 6))
                {
                    case 1: return new Color(1f, 0.9f, 0f, alpha);
                    case 2: return new Color(0.1f, 1f, 0.15f, alpha);
                    case 3: return new Color(1f, 0.12f, 0.08f, alpha);
                    case 4: return new Color(1f, 1f, 1f, alpha);
                    case 5: return new Color(1f, 0.1f, 1f, alpha);
                    // Preset 6 builds the colour from the three stored channels, each clamped to
                    // 0–1, with fallbacks equal to their defaults.
                    case 6: return new Color(
                        Mathf.Clamp01(_aimAssistDotRed?.Value ?? 1f),
                        Mathf.Clamp01(_aimAssistDotGreen?.Value ?? 0.85f),
                        Mathf.Clamp01(_aimAssistDotBlue?.Value ?? 0.05f),
                        alpha);
                    // After the clamp, only preset 0 reaches the default case.
                    default: return new Color(0f, 1f, 1f, alpha);
                }
            }
        }
        /// <summary>
        /// Shape codes clamp to 0–11, with 0 as the fallback.
        /// </summary>
        internal static int AimAssistDotShape => Mathf.Clamp(_aimAssistDotShape?.Value ?? 0, 0, 11);
        internal static float AimAssistDotSize => Mathf.Clamp(_aimAssistDotSize?.Value ?? 1f, 0.25f, 3f);
        internal static float AimAssistDotSurfaceOffset => Mathf.Clamp(_aimAssistDotSurfaceOffset?.Value ?? 0.35f, 0.1f, 1.5f);
        /// <summary>
        /// Uses the same != false pattern as AimAssistDotEnabled, so it reads true when the entry
        /// is null.
        /// </summary>
        internal static bool AimAssistDistanceTextEnabled => _aimAssistDistanceTextEnabled?.Value != false;
        /// <summary>
        /// Position codes clamp to 0–3, with 1 as the fallback.
        /// </summary>
        internal static int AimAssistDistanceTextPosition => Mathf.Clamp(_aimAssistDistanceTextPosition?.Value ?? 1, 0, 3);
        internal static float AimAssistDistanceTextOffset => Mathf.Clamp(_aimAssistDistanceTextOffset?.Value ?? 2.2f, 0.5f, 5f);
        internal static float AimAssistDistanceSizeStrength => Mathf.Clamp01(_aimAssistDistanceSizeStrength?.Value ?? 0.5f);
        internal static float SeveredBleedDuration => Mathf.Clamp(_severedBleedDuration?.Value ?? 10f, 1f, 30f);
        /// <summary>
        /// The value is a percentage from 0 to 100, not a 0–1 fraction, matching the menu label.
        /// </summary>
        internal static float BoneProtrusionChance => Mathf.Clamp(_boneProtrusionChance?.Value ?? 35f, 0f, 100f);
        /// <summary>
        /// Reads only its own option, without the master switch or the injury visuals gate.
        /// </summary>
        internal static bool StumpGoreEnabled => _stumpGoreEnabled?.Value == true;
    }
}
