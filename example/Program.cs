// Plays the loader's and the game's part: builds a scene, loads the mod, then plays one frame for each
// line typed on standard input and prints what is seen after it.
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using SpectatorMod;
using UnityEngine;

Host.Start(args);
string line;
while ((line = Console.ReadLine()) != null) Console.WriteLine(Host.Frame(line));

public static class Host
{
    public static SpectatorModMain Mod;
    public static Camera MainCamera;
    public static Camera SpectatorCamera =>
        UnityEngine.Object.FindObjectsOfType<Camera>().SingleOrDefault(c => c.gameObject.name == "SpectatorCamera_VR");

    // A new scene of a main camera, the local player's two controllers, and a rig for the local player
    // and for each player named, the n-th with its head bone at x = 10·n, y = 1.7; then the mod is loaded.
    public static void Start(params string[] players)
    {
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) UnityEngine.Object.Destroy(t.gameObject);
        Input.SetKeys(Array.Empty<KeyCode>());
        Time.time = 0f;

        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        MainCamera = cam.AddComponent<Camera>();
        Player.LeftController = new GameObject("LeftController").AddComponent<BaseController>();
        Player.RightController = new GameObject("RightController").AddComponent<BaseController>();

        for (int n = 0; n <= players.Length; n++)
        {
            string name = n == 0 ? "LocalPlayer" : players[n - 1];
            var rig = new GameObject(name).AddComponent<RigManager>();
            if (n == 0) Player.RigManager = rig;
            var head = new GameObject(name + " Head");
            head.transform.position = new Vector3(10f * n, 1.7f, 0f);
            rig.avatar = rig.gameObject.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            rig.avatar.animator = rig.gameObject.AddComponent<Animator>();
            rig.avatar.animator.bones[HumanBodyBones.Head] = head.transform;
        }

        Mod = new SpectatorModMain();
        Mod.OnInitializeMelon();
    }

    // One frame, 0.1 s after the last: the words are what is held (K W A S D, LB RB for the B buttons,
    // LS RS for a stick pushed all the way), "level" loads a level, and "menu NAME [+|-]" presses an
    // element of the mod's page.
    public static string Frame(string line)
    {
        Time.time += 0.1f;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.FirstOrDefault() == "menu")
        {
            int step = words.Last() == "-" ? -1 : 1;
            string name = string.Join(" ", words.Skip(1).Where(w => w != "+" && w != "-"));
            Page page = Page.Root.Elements.OfType<Page>().Last(p => p.ElementName == "Spectator Mod");
            page.Elements.First(e => e.ElementName == name).Press(step);
        }
        if (words.Contains("level")) Hooking.LevelLoaded(new LevelInfo());

        Input.SetKeys(words.Where(w => w.Length == 1 && "KWASD".Contains(w)).Select(Enum.Parse<KeyCode>));
        Player.LeftController.SetBButton(words.Contains("LB"));
        Player.RightController.SetBButton(words.Contains("RB"));
        Player.LeftController.ThumbStick = new Vector2(0f, words.Contains("LS") ? 1f : 0f);
        Player.RightController.ThumbStick = new Vector2(0f, words.Contains("RS") ? 1f : 0f);
        Mod.OnUpdate();

        Camera spec = SpectatorCamera;
        MeshRenderer noise = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault();
        string seen = spec == null ? "main camera" : $"camera at {spec.transform.position}";
        if (noise != null) seen += $", noise {(noise.enabled ? "shown" : "hidden")}, alpha {noise.sharedMaterial.color.a:0.00}";
        return $"{Time.time:0.0}s  {seen}";
    }
}
