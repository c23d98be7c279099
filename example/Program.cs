/*
 * Plays the mod loader's and the game's part for the plug-in, through the stand-ins in stubs/:
 * builds the Acolyte body and lobby display prefabs and registers them as the game does, adds
 * NanachiSkinPlugin to a host object as the loader does, then spawns a body and a display, applies
 * and restores the skin, runs frames and switches the language, printing what the plug-in computed.
 * The rig below is the game's skeleton; the plug-in's model and its logic come from the plug-in.
 */
using System;
using System.Linq;
using System.Reflection;
using AcolyteNanachi;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class Program
{
    /// <summary>
    /// RegisterGame stores the body prefab under this key and the display prefab under DisplayKey,
    /// so a lookup by either key returns that prefab.
    /// </summary>
    private const string BodyKey = "RoR2/DLC4/Acolyte/AcolyteBody.prefab";
    private const string DisplayKey = "RoR2/DLC4/Acolyte/AcolyteDisplay.prefab";

    // The game's bones under Armature/ROOT/base: name, parent, model-space position (left side at -x).
    private static readonly (string Name, string Parent, Vector3 Position)[] Rig = BuildRig();

    /// <summary>
    /// Every bone is listed after its parent, because BuildModel creates the bones in this order
    /// and looks each parent up by name. The count is 6 spine bones, 20 per side (4 arm, 12 finger,
    /// 4 leg) and 7 weapon bones, 53 in all.
    /// </summary>
    private static (string, string, Vector3)[] BuildRig()
    {
        // Positions are absolute in model space, not relative to the parent; BuildModel turns them
        // into local offsets.
        var rig = new System.Collections.Generic.List<(string, string, Vector3)>
        {
            ("pelvis", "base", new Vector3(0f, .95f, 0f)), ("stomach", "pelvis", new Vector3(0f, 1.1f, 0f)),
            ("spine", "stomach", new Vector3(0f, 1.22f, 0f)), ("chest", "spine", new Vector3(0f, 1.35f, 0f)),
            ("neck", "chest", new Vector3(0f, 1.48f, 0f)), ("head", "neck", new Vector3(0f, 1.57f, 0f)),
        };
        // The left side mirrors the right through x, so the same offsets serve both sides.
        foreach (var (side, x) in new[] { ("L", -1f), ("R", 1f) })
        {
            rig.Add(("clavicle" + side, "chest", new Vector3(.05f * x, 1.42f, 0f)));
            rig.Add(("upper_arm" + side, "clavicle" + side, new Vector3(.18f * x, 1.4f, 0f)));
            rig.Add(("lower_arm" + side, "upper_arm" + side, new Vector3(.45f * x, 1.4f, 0f)));
            rig.Add(("hand" + side, "lower_arm" + side, new Vector3(.7f * x, 1.4f, 0f)));
            // Each finger sits .025 further back in z than the one before: thumb .04, pointer
            // .015, middle -.01, ring -.035.
            var z = .04f;
            foreach (var finger in new[] { "thumb", "pointer", "middle", "ring" })
            {
                var name = "finger_" + finger + "_" + side;
                rig.Add((name, "hand" + side, new Vector3(.76f * x, 1.4f, z)));
                rig.Add((name + "_01", name, new Vector3(.79f * x, 1.4f, z)));
                rig.Add((name + "_02", name + "_01", new Vector3(.82f * x, 1.4f, z)));
                z -= .025f;
            }
            rig.Add(("thigh" + side, "pelvis", new Vector3(.1f * x, .92f, 0f)));
            rig.Add(("calf" + side, "thigh" + side, new Vector3(.1f * x, .5f, 0f)));
            rig.Add(("foot" + side, "calf" + side, new Vector3(.1f * x, .08f, 0f)));
            rig.Add(("toe" + side, "foot" + side, new Vector3(.1f * x, .02f, .12f)));
        }
        // The spear chain hangs off the left hand, near handL's x of -.7. The top half runs to +z
        // and the bottom half to -z, in steps of .3 up to ±.9.
        rig.Add(("spear_M_00", "handL", new Vector3(-.75f, 1.4f, 0f)));
        rig.Add(("weapon_top_M", "spear_M_00", new Vector3(-.75f, 1.4f, .3f)));
        rig.Add(("weapon_top_M_04", "weapon_top_M", new Vector3(-.75f, 1.4f, .6f)));
        rig.Add(("weapon_top_M_09", "weapon_top_M_04", new Vector3(-.75f, 1.4f, .9f)));
        rig.Add(("weapon_bot_M", "spear_M_00", new Vector3(-.75f, 1.4f, -.3f)));
        rig.Add(("weapon_bot_M_03", "weapon_bot_M", new Vector3(-.75f, 1.4f, -.6f)));
        rig.Add(("weapon_bot_M_07", "weapon_bot_M_03", new Vector3(-.75f, 1.4f, -.9f)));
        return rig.ToArray();
    }

    private static void Main()
    {
        // The prefabs are registered before the plug-in is added, as the game's content exists
        // before the loader runs the plug-in's Awake.
        var (body, display) = RegisterGame();
        var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        // The loader adds the plug-in to its host object, which runs Awake.
        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<NanachiSkinPlugin>();
        // This reads the prefab's own controller after the plug-in's Awake, so the list shows
        // whatever the plug-in changed on the registered prefab.
        var skins = model.GetComponent<ModelSkinController>().skins;
        // FindIndex gives -1 when no skin carries the token.
        var slot = Array.FindIndex(skins, skin => skin.nameToken == NanachiSkinPlugin.SkinToken);
        Console.WriteLine($"Skin slots: {string.Join(", ", skins.Select(skin => skin.name))}; Nanachi at {slot}");
        Console.WriteLine($"Token {NanachiSkinPlugin.SkinToken}: en \"{Language.english.GetString(NanachiSkinPlugin.SkinToken)}\"");

        // Only the instance is a scene object; the registered prefab is an asset and is never
        // ticked.
        Play(Object.Instantiate(body), "acolyte", slot, move: true);
        // The character select dresses the lobby display in the body's skins.
        var lobby = Object.Instantiate(display);
        // This assigns the same array, so the display offers exactly the body's slots, including
        // any the plug-in added.
        lobby.GetComponentInChildren<ModelSkinController>().skins = skins;
        // Only a clone's root gets "(Clone)", so the display model keeps the name
        // mdlAcolyteDisplay, and that object holds the rig itself.
        Play(lobby, "mdlAcolyteDisplay", slot, move: false);

        // Both strings are printed so the current language can be compared with the English one
        // before switching back.
        Language.SetCurrentLanguage("zh-CN");
        Console.WriteLine($"Language zh-CN: \"{Language.currentLanguage.GetString(NanachiSkinPlugin.SkinToken)}\", en \"{Language.english.GetString(NanachiSkinPlugin.SkinToken)}\"");
        Language.SetCurrentLanguage("en");
        Console.WriteLine($"Language en: \"{Language.currentLanguage.GetString(NanachiSkinPlugin.SkinToken)}\"");
        Object.Destroy(host);
        Console.WriteLine($"Log lines written by the plug-in: {ManualLogSource.Lines.Count}");
    }

    // Builds the game's content that the plug-in reads and registers it as the game does.
    internal static (GameObject Body, GameObject Display) RegisterGame()
    {
        // The box is 1 high and centred at y -.5, so its top is at y 0 and it spans ±20 in x and
        // z. That leaves room for the 4 units the body moves in Play. It sits on the world layer.
        var ground = new GameObject("ground") { layer = LayerIndex.world.intVal };
        ground.transform.position = new Vector3(0f, -.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
        // One default skin is shared by both models, so slot 0 means the same skin on the body and
        // the display.
        var baseSkin = ScriptableObject.CreateInstance<SkinDef>();
        baseSkin.name = "skinAcolyteDefault";
        baseSkin.nameToken = "ACOLYTE_SKIN_DEFAULT_NAME";
        var rules = BuildRules();
        // The body: CharacterBody, ModelLocator and swap controller on the root, the model below it.
        var body = new GameObject("AcolyteBody");
        body.AddComponent<CharacterBody>();
        var model = BuildModel("mdlAcolyte", baseSkin, rules);
        model.transform.SetParent(body.transform, false);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        // The swap controller is given the "acolyte" child, which holds the rig, renderers and
        // animator.
        body.AddComponent<AcolyteBodySwapController>().acolyteModel = model.transform.Find("acolyte").gameObject;
        // The lobby display: the character model holds the rig directly.
        var display = new GameObject("AcolyteDisplay");
        var displayModel = BuildModel("mdlAcolyteDisplay", baseSkin, rules, rigHolder: true);
        displayModel.transform.SetParent(display.transform, false);
        // After this both hierarchies are assets: never ticked, and Instantiate of them gives
        // scene objects.
        EngineHost.MakeAsset(body);
        EngineHost.MakeAsset(display);
        EngineHost.RegisterAsset(BodyKey, body);
        EngineHost.RegisterAsset(DisplayKey, display);
        // The load flag is set only after both prefabs are registered.
        RoR2Application.loadFinished = true;
        return (body, display);
    }

    private static ItemDisplayRuleSet BuildRules()
    {
        var rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
        rules.name = "idrsAcolyte";
        // Any SkinDef instance serves as a key asset here; it only needs a distinct name. The
        // child names must match entries in the ChildLocator that BuildModel fills.
        ItemDisplayRuleSet.KeyAssetRuleGroup Group(string item, string child, Vector3 position)
        {
            var key = ScriptableObject.CreateInstance<SkinDef>();
            key.name = item;
            return new ItemDisplayRuleSet.KeyAssetRuleGroup
            {
                keyAsset = key,
                displayRuleGroup = new DisplayRuleGroup
                {
                    rules = new[] { new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, childName = child, localPos = position, localScale = Vector3.one } }
                }
            };
        }
        // "Head" and "CalfL" both appear in the ChildLocator built in BuildModel.
        rules.keyAssetRuleGroups = new[] { Group("CritGlasses", "Head", new Vector3(0f, .1f, .1f)), Group("Hoof", "CalfL", new Vector3(0f, .2f, 0f)) };
        return rules;
    }

    // A game model: skin controller, character model and child locator on the model object, and
    // the rig, renderers and animator on the object that holds the acolyte rig.
    private static GameObject BuildModel(string name, SkinDef baseSkin, ItemDisplayRuleSet rules, bool rigHolder = false)
    {
        var model = new GameObject(name);
        model.AddComponent<ModelSkinController>().skins = new[] { baseSkin };
        model.AddComponent<CharacterModel>().itemDisplayRuleSet = rules;
        // With rigHolder set, the model object itself carries the armature, renderers and
        // animator, so Play must look for it by the model's name.
        var acolyte = rigHolder ? model : new GameObject("acolyte");
        if (!rigHolder) acolyte.transform.SetParent(model.transform, false);
        var armature = new GameObject("Armature").transform;
        armature.SetParent(acolyte.transform, false);
        var root = new GameObject("ROOT").transform;
        root.SetParent(armature, false);
        // base is created first so that pelvis, the first entry in Rig, finds its parent.
        var bones = new System.Collections.Generic.Dictionary<string, Transform> { ["base"] = new GameObject("base").transform };
        bones["base"].SetParent(root, false);
        // base is added at the origin so bones whose parent is base subtract zero.
        var absolute = Rig.ToDictionary(bone => bone.Name, bone => bone.Position);
        absolute["base"] = Vector3.zero;
        foreach (var (bone, parent, position) in Rig)
        {
            bones[bone] = new GameObject(bone).transform;
            bones[bone].SetParent(bones[parent], false);
            // No bone is rotated or scaled at this point, so position minus parent's position is
            // the local offset. For example, stomach gets (0, 1.1, 0) - (0, .95, 0) = (0, .15, 0).
            bones[bone].localPosition = position - absolute[parent];
        }
        foreach (var part in new[] { "acolyte_geo", "acolyte_eyes", "left_arm", "right_arm", "horns" })
        {
            // Each of the five body renderers is bound to every bone in the dictionary, base
            // included.
            var renderer = new GameObject(part).AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(acolyte.transform, false);
            renderer.bones = bones.Values.ToArray();
        }
        var weapon = new GameObject("Acolyte_Weapon_geo").AddComponent<SkinnedMeshRenderer>();
        weapon.transform.SetParent(acolyte.transform, false);
        // Index 1 of this list is spear_M_00, which Play checks after restoring slot 0.
        weapon.bones = new[] { "handL", "spear_M_00", "weapon_top_M", "weapon_top_M_04", "weapon_top_M_09", "weapon_bot_M", "weapon_bot_M_03", "weapon_bot_M_07" }.Select(bone => bones[bone]).ToArray();
        var animator = acolyte.AddComponent<Animator>();
        // The stub animator ignores writes to undeclared parameters, so these must exist before
        // Play sets forwardSpeed and walkSpeed.
        foreach (var parameter in new[] { "forwardSpeed", "rightSpeed", "walkSpeed" }) animator.AddParameter(parameter, AnimatorControllerParameterType.Float);
        animator.AddLayer("FullBody, Override");
        // The override layer is added after "Base Layer", so it gets index 1, and its current
        // state is set to "Empty".
        animator.Play("Empty", animator.GetLayerIndex("FullBody, Override"));
        var locator = model.AddComponent<ChildLocator>();
        // These entries map the child names used by item display rules and other lookups to the
        // game's bones.
        foreach (var (child, bone) in new[] { ("Head", "head"), ("Chest", "chest"), ("Pelvis", "pelvis"), ("HandL", "handL"), ("HandR", "handR"), ("LowerArmL", "lower_armL"), ("CalfL", "calfL"), ("WeaponTip", "weapon_top_M_09") })
            locator.AddChild(child, bones[bone]);
        return model;
    }

    private static void Play(GameObject instance, string acolytePath, int slot, bool move)
    {
        Console.WriteLine($"== {instance.name}");
        var controller = instance.GetComponentInChildren<ModelSkinController>();
        // The search includes inactive objects and takes the first Transform with the exact name.
        // It throws if none matches.
        var acolyte = instance.GetComponentsInChildren<Transform>(true).First(t => t.name == acolytePath);
        var characterModel = controller.GetComponent<CharacterModel>();
        var geo = acolyte.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "acolyte_geo");
        var weapon = acolyte.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "Acolyte_Weapon_geo");
        // One frame first, so the fresh instance's pending Start calls run before the skin is
        // applied.
        EngineHost.Frame(1f / 60f);
        controller.ApplySkin(slot);
        // The cast to bool is false for a missing or destroyed visual.
        var visual = acolyte.GetComponentInChildren<NanachiVisual>(true);
        Console.WriteLine($"Applied slot {slot}: base renderer hidden {geo.forceRenderingOff}, Nanachi model attached {(bool)visual}");
        // Nothing more is measured when the skin attached no visual, for example when slot is -1.
        if (!visual) return;
        // Game searches only under the game's base bone and Model only under the visual, so bones
        // with the same name on either side cannot be confused.
        Transform Game(string name) => acolyte.Find("Armature/ROOT/base").GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        Transform Model(string name) => visual.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        var gameArm = Game("upper_armL");
        var modelArm = Model("ValveBiped.Bip01_L_UpperArm");
        // World rotations at rest are kept so each report can measure how far both arms turned
        // since the start.
        var (gameArmRest, armRest) = (gameArm.rotation, modelArm.rotation);
        var tail = Model("tail 3");
        var fur = Model("head fur left 04");
        var animator = acolyte.GetComponent<Animator>();
        var (tailBefore, furBefore) = (tail.localRotation, fur.localRotation);
        // The private field is read by reflection; if it were missing, GetField would return null
        // and GetValue would throw.
        var tailGround = typeof(NanachiVisual).GetField("tailGround", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // 120 frames of 1/60 s cover two seconds.
        for (var frame = 1; frame <= 120; frame++)
        {
            var time = frame / 60f;
            // The arm swings up to ±40° about z; at 3 rad/s one swing takes about 2.09 s.
            gameArm.localRotation = Quaternion.AngleAxis(40f * Mathf.Sin(time * 3f), Vector3.forward);
            Game("head").localRotation = Quaternion.AngleAxis(35f * Mathf.Sin(time * 2f), Vector3.up);
            Game("spine").localRotation = Quaternion.AngleAxis(25f * Mathf.Sin(time * 2.5f), Vector3.up);
            // The pelvis stays at .95 for the first second, then drops linearly to .60 at frame
            // 120.
            Game("pelvis").localPosition = new Vector3(0f, .95f - .35f * Mathf.Clamp01(time - 1f), 0f);
            // 2/60 per frame moves the body 4 units in z over the 120 frames.
            if (move) instance.transform.position += new Vector3(0f, 0f, 2f / 60f);
            // forwardSpeed ramps from 0 to 4 over the first second and then holds.
            animator.SetFloat("forwardSpeed", 4f * Mathf.Clamp01(time));
            animator.SetFloat("walkSpeed", 7f);
            EngineHost.Frame(1f / 60f);
            // Reports come at frames 30, 60, 90 and 120.
            if (frame % 30 != 0) continue;
            var ground = (NanachiTailGround)tailGround.GetValue(visual);
            var gameTurn = Quaternion.Angle(gameArmRest, gameArm.rotation);
            Console.WriteLine($"frame {frame}: game arm turned {gameTurn:F1} deg, model arm turned {Quaternion.Angle(armRest, modelArm.rotation):F1} deg; " +
                $"spear {(Model("Nanachi visual spear_M_00").position - Model("ValveBiped.Bip01_L_Hand").position).magnitude:F3} from model hand " +
                $"(game spear {(Game("spear_M_00").position - Model("ValveBiped.Bip01_L_Hand").position).magnitude:F3}); " +
                $"over 30 frames cape joint moved {Quaternion.Angle(furBefore, fur.localRotation):F2} deg, tail moved {Quaternion.Angle(tailBefore, tail.localRotation):F2} deg; " +
                $"tail ground correction {ground.LastCorrection:F1} deg, clearance {ground.MinimumClearance:F3}; " +
                $"item rules {characterModel.itemDisplayRuleSet.name}");
            (tailBefore, furBefore) = (tail.localRotation, fur.localRotation);
        }
        // A frame follows because destroys queued by the skin change are carried out only at the
        // end of a frame; checking before it could still find the visual.
        controller.ApplySkin(0);
        EngineHost.Frame(1f / 60f);
        // weapon.bones[1] is the spear bone, so true means the renderer is bound to the game's
        // spear again.
        Console.WriteLine($"Applied slot 0: base renderer hidden {geo.forceRenderingOff}, Nanachi model attached {(bool)acolyte.GetComponentInChildren<NanachiVisual>(true)}, " +
            $"weapon bones restored {weapon.bones[1] == Game("spear_M_00")}, item rules {characterModel.itemDisplayRuleSet.name}");
    }
}
