/*
 * Registers an extra Acolyte skin when the plugin starts and swaps the visible model whenever that
 * skin is applied. Awake loads the body and lobby display prefabs synchronously and checks their
 * layout before changing anything. It then prepares the replacement visual and item displays,
 * creates the skin on top of the first existing skin, and attaches a NanachiSkinState to each
 * matched skin controller. On spawned instances, NanachiSkinState attaches the replacement and
 * hides the listed base renderers while that skin is current, and restores them otherwise.
 */
using BepInEx;
using R2API;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AcolyteNanachi;

[BepInPlugin(PluginGuid, "Acolyte Nanachi", "1.2.10")]
[BepInDependency("com.bepis.r2api.skins", "1.4.14")]
public sealed class NanachiSkinPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "prilavel.acolytenanachi";
    internal const string SkinToken = "PRILAVEL_ACOLYTE_NANACHI_SKIN_NAME";
    private const string AcolyteAssets = "RoR2/DLC4/Acolyte/";
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Log = Logger;
        try
        {
            // WaitForCompletion blocks until each prefab is loaded, so the checks below run on
            // loaded assets.
            var body = Addressables.LoadAssetAsync<GameObject>(AcolyteAssets + "AcolyteBody.prefab").WaitForCompletion();
            var display = Addressables.LoadAssetAsync<GameObject>(AcolyteAssets + "AcolyteDisplay.prefab").WaitForCompletion();
            // Every component the later steps dereference is checked here, and any mismatch logs
            // an error and returns.
            if (!body || !display || !body.TryGetComponent<ModelLocator>(out var locator) ||
                !body.TryGetComponent<AcolyteBodySwapController>(out var swap) ||
                !locator.modelTransform || !swap.acolyteModel ||
                !swap.acolyteModel.transform.IsChildOf(locator.modelTransform) ||
                !locator.modelTransform.TryGetComponent<ModelSkinController>(out var controller))
            {
                Logger.LogError("The Acolyte prefab layout did not match; the skin was not registered.");
                return;
            }
            var lobbyModel = display.GetComponentInChildren<CharacterModel>(true);
            if (!lobbyModel || !lobbyModel.TryGetComponent<ModelSkinController>(out var lobbyController) ||
                controller.skins == null || controller.skins.Length == 0 || !controller.skins[0])
            {
                Logger.LogError("The Acolyte skin controllers did not match; the skin was not registered.");
                return;
            }
            // Fail before the first prefab mutation.
            var originalRenderers = FindBaseRenderers(swap.acolyteModel);
            var lobbyRenderers = FindBaseRenderers(lobbyModel.gameObject);
            // An empty body list stops registration, while an empty lobby list only turns off the
            // lobby swap below.
            if (originalRenderers.Length == 0)
            {
                Logger.LogError("The original Acolyte body renderers were not found; the skin was not registered.");
                return;
            }
            if (!NanachiVisual.Preload() || !NanachiVisual.SetReference(swap.acolyteModel, false))
            {
                Logger.LogError("Nanachi model assets or the Acolyte rig could not be loaded; the skin was not registered.");
                return;
            }
            var lobbyMatched = lobbyRenderers.Length > 0 && NanachiVisual.SetReference(lobbyModel.gameObject, true);
            var characterModel = locator.modelTransform.GetComponent<CharacterModel>() ??
                locator.modelTransform.GetComponentInChildren<CharacterModel>(true);
            if (characterModel) NanachiItemDisplays.PreparePrefab(characterModel, swap.acolyteModel);
            if (lobbyMatched) NanachiItemDisplays.PreparePrefab(lobbyModel, lobbyModel.gameObject);
            if (!lobbyMatched) Logger.LogWarning("The lobby rig could not be mapped; the lobby will show the original Acolyte model.");
            // The first existing skin serves as the base for the new skin.
            var skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name = "skinAcolyteNanachi",
                NameToken = SkinToken,
                RootObject = locator.modelTransform.gameObject,
                BaseSkins = new[] { controller.skins[0] },
                Icon = Skins.CreateSkinIcon(
                    new Color(0.68f, 0.77f, 0.76f),
                    new Color(0.82f, 0.46f, 0.51f),
                    new Color(0.52f, 0.20f, 0.24f),
                    new Color(0.77f, 0.64f, 0.49f))
            });
            if (!Skins.AddSkinToCharacter(body, skin))
            {
                Logger.LogError("R2API rejected the Acolyte Nanachi skin.");
                return;
            }
            // States are added only after R2API accepts the skin; the lobby gets one only when its
            // rig mapped.
            AddVisualState(controller, swap.acolyteModel, originalRenderers, isDisplay: false);
            if (lobbyMatched) AddVisualState(lobbyController, lobbyModel.gameObject, lobbyRenderers, isDisplay: true);
            // The token is set again on every language change; OnDestroy removes this handler.
            Language.onCurrentLanguageChanged += RegisterName;
            RegisterName();
            Logger.LogInfo($"Registered Nanachi skin for {body.name} at slot {Array.IndexOf(controller.skins, skin)}.");
        }
        catch (Exception error)
        {
            Logger.LogError($"Failed to initialize the Acolyte Nanachi skin: {error}");
        }
    }

    private void OnDestroy() => Language.onCurrentLanguageChanged -= RegisterName;

    private static void RegisterName()
    {
        // English always gets the Latin name, and the current language gets the Chinese name only
        // when it is zh-CN.
        Language.english?.SetStringByToken(SkinToken, "Nanachi");
        Language.currentLanguage?.SetStringByToken(
            SkinToken, Language.currentLanguageName == "zh-CN" ? "娜娜奇" : "Nanachi");
    }

    // Display prefab ordering differs and its Armature child is disabled, so never rely on serialized order.
    private static SkinnedMeshRenderer[] FindBaseRenderers(GameObject model) =>
        model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(renderer => renderer.name is
            "acolyte_geo" or "acolyte_eyes" or "left_arm" or "right_arm" or "horns").ToArray();

    private static void AddVisualState(ModelSkinController controller, GameObject model,
        SkinnedMeshRenderer[] renderers, bool isDisplay)
    {
        var state = controller.gameObject.AddComponent<NanachiSkinState>();
        state.Model = model;
        state.OriginalRenderers = renderers;
        state.IsDisplay = isDisplay;
    }
}

/// <summary>
/// Toggles the replacement visual on its skin controller's object. A non-null originalForceOff
/// means the visual is attached and the base renderers are hidden.
/// </summary>
public sealed class NanachiSkinState : MonoBehaviour
{
    public GameObject Model;
    public SkinnedMeshRenderer[] OriginalRenderers = Array.Empty<SkinnedMeshRenderer>();
    public bool IsDisplay;
    private ModelSkinController controller;
    private bool[] originalForceOff;

    private void OnEnable()
    {
        // Objects outside a valid scene, such as the prefab asset itself, are skipped, so only
        // spawned instances subscribe.
        if (!gameObject.scene.IsValid()) return;
        controller = GetComponent<ModelSkinController>();
        if (!controller) return;
        controller.onSkinApplied += Apply;
        // Applying the current index at once covers a skin that was set before this component was
        // enabled.
        Apply(controller.currentSkinIndex);
    }

    private void OnDisable()
    {
        if (controller) controller.onSkinApplied -= Apply;
        RestoreOriginal();
    }

    private void Apply(int index)
    {
        if (!Model) return;
        var skins = controller.skins;
        // An index out of range or pointing at another skin restores the base model; the skin is
        // recognized by its name token.
        if (skins == null || index < 0 || index >= skins.Length || !skins[index] ||
            skins[index].nameToken != NanachiSkinPlugin.SkinToken)
        {
            RestoreOriginal();
            return;
        }
        // SetSkin can be invoked by cosmetics after the first application; do not rebuild and
        // replace the shared renderer states or strand another visual attachment.
        if (originalForceOff != null) return;
        try
        {
            // If Attach returns false, nothing is hidden and originalForceOff stays null, so a
            // later Apply tries again.
            if (!NanachiVisual.Attach(Model, IsDisplay)) return;
            originalForceOff = new bool[OriginalRenderers.Length];
            for (var rendererIndex = 0; rendererIndex < OriginalRenderers.Length; rendererIndex++)
            {
                var renderer = OriginalRenderers[rendererIndex];
                if (!renderer) continue;
                // Each renderer's previous value is saved, so restoring brings back that value
                // rather than forcing the renderer on.
                originalForceOff[rendererIndex] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }
        }
        catch (Exception error)
        {
            // Before the array exists, only the visual needs detaching; afterwards,
            // RestoreOriginal also unhides the renderers and clears the flag.
            if (originalForceOff != null) RestoreOriginal();
            else NanachiVisual.Detach(Model);
            NanachiSkinPlugin.Log.LogError($"Failed to apply the Nanachi visual: {error}");
        }
    }

    private void RestoreOriginal()
    {
        // Returns early when the skin was never applied, so repeated calls do nothing extra.
        if (originalForceOff == null) return;
        for (var index = 0; index < OriginalRenderers.Length; index++)
            if (OriginalRenderers[index]) OriginalRenderers[index].forceRenderingOff = originalForceOff[index];
        originalForceOff = null;
        if (Model) NanachiVisual.Detach(Model);
    }
}
