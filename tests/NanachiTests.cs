using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AcolyteNanachi;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AcolyteNanachi.Tests;

// Every test builds the game's content afresh through the example's builder and starts the
// plug-in as the mod loader does; the engine stand-in is one world, so the tests run in sequence.
[Collection("engine")]
public sealed class NanachiTests : IDisposable
{
    /// <summary>
    /// One simulated frame at 60 frames per second, about 0.0167 seconds, passed to each
    /// EngineHost.Frame call.
    /// </summary>
    private const float Frame = 1f / 60f;
    /// <summary>
    /// The body and lobby display prefabs come from the game registration; host carries the
    /// plug-in, so destroying it unloads the plug-in.
    /// </summary>
    private readonly GameObject body, display, host;

    public NanachiTests()
    {
        // The reset must come before registration, or the new prefabs would be built into the
        // previous test's world.
        NewProcess();
        (body, display) = Program.RegisterGame();
        host = new GameObject("BepInEx_Manager");
        host.AddComponent<NanachiSkinPlugin>();
    }

    /// <summary>
    /// Clears the world after each test so that objects from one test do not reach the next.
    /// </summary>
    public void Dispose() => EngineHost.Reset();

    // The plug-in keeps its model and rig calibration for the life of the process; a reset world
    // destroyed them, so each test starts as a fresh process would.
    private static void NewProcess()
    {
        EngineHost.Reset();
        ManualLogSource.Lines.Clear();
        Language.SetCurrentLanguage("en");
        // Nulling these private static fields by reflection makes the next plug-in start load the
        // model again instead of reusing objects destroyed with the old world.
        typeof(NanachiVisual).GetField("asset", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        ((System.Collections.IDictionary)typeof(NanachiVisual).GetField("References", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
    }

    private static ModelSkinController Controller(GameObject root) => root.GetComponentInChildren<ModelSkinController>(true);
    /// <summary>
    /// Array.FindIndex gives -1 when no skin carries the plug-in's token.
    /// </summary>
    private static int Slot(GameObject root) => Array.FindIndex(Controller(root).skins, skin => skin.nameToken == NanachiSkinPlugin.SkinToken);
    private static Transform Find(Component root, string name) => root.GetComponentsInChildren<Transform>(true).First(bone => bone.name == name);
    private static SkinnedMeshRenderer Renderer(GameObject root, string name) => root.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(item => item.name == name);

    private GameObject SpawnWithSkin(GameObject prefab)
    {
        var instance = Object.Instantiate(prefab);
        // The character select dresses the lobby display in the body's skins.
        if (prefab == display) Controller(instance).skins = Controller(body).skins;
        Controller(instance).ApplySkin(Slot(instance));
        // One frame lets per-frame updates run once before the test inspects the instance.
        EngineHost.Frame(Frame);
        return instance;
    }

    [Fact]
    public void Awake_registers_the_skin_on_both_controllers()
    {
        // Slot 1 means the skin was appended after the base skin at index 0.
        Assert.Equal(1, Slot(body));
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("Registered Nanachi skin for AcolyteBody at slot 1"));
        Assert.NotNull(Controller(body).GetComponent<NanachiSkinState>());
        Assert.NotNull(Controller(display).GetComponent<NanachiSkinState>());
    }

    [Fact]
    public void Skin_name_follows_the_language_until_the_plugin_is_destroyed()
    {
        Assert.Equal("Nanachi", Language.english.GetString(NanachiSkinPlugin.SkinToken));
        Language.SetCurrentLanguage("zh-CN");
        Assert.Equal("娜娜奇", Language.currentLanguage.GetString(NanachiSkinPlugin.SkinToken));
        Assert.Equal("Nanachi", Language.english.GetString(NanachiSkinPlugin.SkinToken));
        // After the plug-in is destroyed, a newly chosen language no longer resolves the token, so
        // GetString returns the token itself.
        Object.DestroyImmediate(host);
        Language.SetCurrentLanguage("fr");
        Assert.Equal(NanachiSkinPlugin.SkinToken, Language.currentLanguage.GetString(NanachiSkinPlugin.SkinToken));
    }

    [Fact]
    public void Applying_hides_the_base_renderers_and_another_skin_restores_them()
    {
        var instance = SpawnWithSkin(body);
        var names = new[] { "acolyte_geo", "acolyte_eyes", "left_arm", "right_arm", "horns" };
        Assert.All(names, name => Assert.True(Renderer(instance, name).forceRenderingOff));
        Assert.NotNull(instance.GetComponentInChildren<NanachiVisual>(true));
        // Applying the base skin at index 0 must undo the hiding and remove the Nanachi visual.
        Controller(instance).ApplySkin(0);
        Assert.All(names, name => Assert.False(Renderer(instance, name).forceRenderingOff));
        Assert.Null(instance.GetComponentInChildren<NanachiVisual>(true));
    }

    [Fact]
    public void An_index_out_of_range_restores_the_base_model()
    {
        var instance = SpawnWithSkin(body);
        // Index 7 lies beyond the two skins, and the test expects it to be treated like a
        // non-Nanachi skin.
        Controller(instance).ApplySkin(7);
        Assert.False(Renderer(instance, "acolyte_geo").forceRenderingOff);
        Assert.Null(instance.GetComponentInChildren<NanachiVisual>(true));
    }

    [Fact]
    public void Applying_twice_then_restoring_brings_back_each_former_state()
    {
        // No frame runs here, and horns is hidden before the first apply, so the test can tell a
        // restored former state from a blanket unhide.
        var instance = Object.Instantiate(body);
        Renderer(instance, "horns").forceRenderingOff = true;
        Controller(instance).ApplySkin(Slot(instance));
        Controller(instance).ApplySkin(Slot(instance));
        // A second apply of the same skin must not build a second visual.
        Assert.Single(instance.GetComponentsInChildren<NanachiVisual>(true));
        Controller(instance).ApplySkin(0);
        // Horns stays hidden because it was hidden before the skin was applied; acolyte_geo comes
        // back because it was visible.
        Assert.True(Renderer(instance, "horns").forceRenderingOff);
        Assert.False(Renderer(instance, "acolyte_geo").forceRenderingOff);
    }

    [Fact]
    public void The_lobby_display_swaps_its_model_too()
    {
        var instance = SpawnWithSkin(display);
        Assert.True(Renderer(instance, "acolyte_geo").forceRenderingOff);
        Assert.True(Controller(instance).GetComponent<NanachiSkinState>().IsDisplay);
        Assert.NotNull(instance.GetComponentInChildren<NanachiVisual>(true));
    }

    [Fact]
    public void A_body_prefab_of_another_layout_registers_nothing()
    {
        NewProcess();
        var (other, _) = Program.RegisterGame();
        // Removing the body-swap controller from the freshly registered prefab is enough to make
        // the plug-in judge the layout as foreign.
        Object.DestroyImmediate(other.GetComponent<AcolyteBodySwapController>());
        new GameObject("BepInEx_Manager").AddComponent<NanachiSkinPlugin>();
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("layout did not match"));
        // Only the base skin remains, and no state component was added.
        Assert.Single(Controller(other).skins);
        Assert.Null(Controller(other).GetComponent<NanachiSkinState>());
    }

    [Fact]
    public void The_model_loads_with_its_bones_parts_and_cape_material()
    {
        var asset = NanachiAsset.Load(AssetDirectory());
        Assert.Equal("ValveBiped.Bip01_Pelvis", asset.Bones[0].Name);
        Assert.Contains(asset.Parts, part => part.Materials.Any(material => material.name == "Nanachi hat_fur"));
        // The model must stand taller than half a unit, which rules out an empty or flattened
        // mesh.
        Assert.True(asset.Bounds.size.y > .5f);
    }

    [Theory]
    [InlineData(0, (byte)'X')]          // header
    [InlineData(8, (byte)0)]            // bone count 0 is out of range
    [InlineData(20, (byte)0)]           // the root bone's parent index -256 is out of range
    [InlineData(-1, (byte)0)]           // one trailing byte
    public void A_corrupt_model_file_is_refused(int offset, byte value)
    {
        // The assets are copied to a temporary folder so that corrupting nanachi.bin leaves the
        // real files untouched.
        var directory = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(AssetDirectory())) File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        var bytes = File.ReadAllBytes(Path.Combine(directory, "nanachi.bin")).ToList();
        // A negative offset means appending the value instead of overwriting a byte.
        if (offset < 0) bytes.Add(value);
        else bytes[offset] = value;
        File.WriteAllBytes(Path.Combine(directory, "nanachi.bin"), bytes.ToArray());
        Assert.Throws<InvalidDataException>(() => NanachiAsset.Load(directory));
    }

    [Fact]
    public void A_cape_mask_of_another_size_is_refused()
    {
        var read = typeof(NanachiVisual).GetMethod("ReadCapeAllowMask", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Reflection wraps any exception thrown by the invoked method in
        // TargetInvocationException, so the real error is its inner exception.
        var error = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { 3 }));
        Assert.IsType<InvalidDataException>(error.InnerException);
    }

    [Fact]
    public void The_model_follows_the_game_rig_and_holds_the_spear()
    {
        var instance = SpawnWithSkin(body);
        var visual = instance.GetComponentInChildren<NanachiVisual>(true);
        var arm = Find(visual, "ValveBiped.Bip01_L_UpperArm");
        var rest = arm.rotation;
        // The game's left upper arm turns 30 degrees; after one frame the model's matching bone
        // must turn by the same angle, compared to one decimal place.
        Find(instance.transform, "upper_armL").localRotation = Quaternion.AngleAxis(30f, Vector3.forward);
        EngineHost.Frame(Frame);
        Assert.Equal(30f, Quaternion.Angle(rest, arm.rotation), 1);
        var spear = Find(visual, "Nanachi visual spear_M_00");
        // The weapon renderer is rebound so that the visual's spear bone is among its bones, and
        // that bone must sit within 0.2 units of the model's left hand.
        Assert.Contains(spear, Renderer(instance, "Acolyte_Weapon_geo").bones);
        Assert.True((spear.position - Find(visual, "ValveBiped.Bip01_L_Hand").position).magnitude < .2f);
    }

    [Fact]
    public void Cape_ears_and_tail_move_between_frames()
    {
        var instance = SpawnWithSkin(body);
        var visual = instance.GetComponentInChildren<NanachiVisual>(true);
        // Farthest-point sampling takes each joint's full share of the model's spread-out cape
        // vertices, whichever group entry it picks first.
        var cape = typeof(NanachiVisual).GetField("cape", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(visual)!;
        var limits = (int[])cape.GetType().GetField("SamplesPerJoint", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var samples = ((Array)cape.GetType().GetField("samples", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cape)!).Cast<Array>().SelectMany(side => side.Cast<object>());
        var joints = samples.Select(sample => (int)sample.GetType().GetField("Joint", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sample)!).ToArray();
        // Joints 0 to 11 are two sides of six joints, and each side uses the same per-joint
        // limits, hence joint % 6.
        for (var joint = 0; joint < 12; joint++) Assert.Equal(limits[joint % 6], joints.Count(item => item == joint));
        var moved = new[] { "head fur left 04", "head ear left 3", "tail 3" }.Select(name => Find(visual, name)).ToArray();
        var before = moved.Select(bone => bone.localRotation).ToArray();
        for (var frame = 0; frame < 60; frame++)
        {
            // Over 60 frames the head turns up to 59 degrees and the body travels 1.8 units (60 ×
            // 0.03), giving the secondary motion something to follow.
            Find(instance.transform, "head").localRotation = Quaternion.AngleAxis(frame, Vector3.up);
            instance.transform.position += new Vector3(0f, 0f, .03f);
            EngineHost.Frame(Frame);
        }
        // Each named bone must turn by more than half a degree; the bone name is the failure
        // message.
        for (var i = 0; i < moved.Length; i++) Assert.True(Quaternion.Angle(before[i], moved[i].localRotation) > .5f, moved[i].name);
    }

    [Fact]
    public void The_tail_is_lifted_off_the_ground()
    {
        var instance = SpawnWithSkin(body);
        var visual = instance.GetComponentInChildren<NanachiVisual>(true);
        // Dropping the pelvis 0.6 units pushes the tail toward the ground, and ten frames give the
        // ground check time to act.
        Find(instance.transform, "pelvis").localPosition += Vector3.down * .6f;
        for (var frame = 0; frame < 10; frame++) EngineHost.Frame(Frame);
        var ground = (NanachiTailGround)typeof(NanachiVisual).GetField("tailGround", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(visual)!;
        Assert.True(ground.LastCorrection > 0f);
    }

    [Fact]
    public void Cape_contact_pushes_the_cape_off_the_spear()
    {
        var instance = SpawnWithSkin(body);
        var visual = instance.GetComponentInChildren<NanachiVisual>(true);
        // The cape is the renderer whose materials include the hat fur material.
        var cape = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(item => item.sharedMaterials.Any(material => material.name == "Nanachi hat_fur"));
        // The vertices are taken before any frame runs, so they hold the undeformed cape.
        var bind = cape.sharedMesh.vertices;
        // The spear is swung behind the back, through the cape.
        var hand = Find(instance.transform, "upper_armL");
        hand.localRotation = Quaternion.AngleAxis(-140f, Vector3.up);
        for (var frame = 0; frame < 30; frame++) EngineHost.Frame(Frame);
        // Any change in the mesh's vertices after 30 frames shows the cape was pushed away from
        // the spear.
        Assert.NotEqual(bind, cape.sharedMesh.vertices);
    }

    [Fact]
    public void Item_displays_switch_to_the_skin_rules_and_back()
    {
        var instance = SpawnWithSkin(body);
        var model = instance.GetComponentInChildren<CharacterModel>();
        // Five frames give the plug-in time to swap the item display rule set.
        for (var frame = 0; frame < 5; frame++) EngineHost.Frame(Frame);
        Assert.Equal("Nanachi idrsAcolyte", model.itemDisplayRuleSet.name);
        var alias = model.GetComponent<ChildLocator>().FindChild("NanachiItem_Head");
        var head = Find(instance.GetComponentInChildren<NanachiVisual>(true), "ValveBiped.Bip01_Head1");
        // The item anchor for the head must follow the model's head bone to within 0.2 units.
        Assert.True((alias.position - head.position).magnitude < .2f);
        Controller(instance).ApplySkin(0);
        Assert.Equal("idrsAcolyte", model.itemDisplayRuleSet.name);
    }

    /// <summary>
    /// The Assets folder is looked up next to the assembly that contains NanachiVisual.
    /// </summary>
    private static string AssetDirectory() => Path.Combine(Path.GetDirectoryName(typeof(NanachiVisual).Assembly.Location)!, "Assets");
}
