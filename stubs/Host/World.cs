// Stand-in for the game's "World" scene, built by hand for the host and the tests: the game's managers, a small
// island with an office and a desk area, the sea, and the local player Sam (Steam 111) seated at the desk.
// Other players are spawned and removed here too.
using EZhex1991.EZSoftBone;
using Steamworks;
using TMPro;
using UnityEngine;

public static class World
{
    public static GameObject Player { get; private set; }
    public static PlayerFocusController Focus { get; private set; }
    public static PlayerMovementController Movement { get; private set; }
    public static PlayerAreaChecker AreaChecker { get; private set; }
    public static EZSoftBone Tail { get; private set; }
    public static Transform Rig { get; private set; }

    static TMP_FontAsset _font;

    // A fresh world: everything from before is gone, and Steam and the shell start over.
    public static void Build()
    {
        Frames.Reset();
        Screen.SetResolution(1920, 1080, true);
        UnityEngine.SceneManagement.SceneManager.LoadScene(2);
        SteamHost.Reset();
        ModShell.Shell.Reset();

        // InputManager first, so its Update runs before the player's and the plugin's.
        Make<InputManager>();
        Make<TaskManager>();
        Make<DataManager>();
        Make<MultiplayerManager>();
        Make<PurrNet.NetworkManager>();
        Make<SteamManager>();
        var channels = Make<TextChannelManager>();
        Make<PlayerPanelController>();
        var scene = Make<MainSceneManager>();
        var rig = new GameObject("Camera Rig");
        Rig = scene.PlayerFollower = rig.transform;
        Child(rig, "Main Camera", new Vector3(0, 2.5f, -6)).AddComponent<Camera>();
        var follow = rig.AddComponent<FollowScript>();
        ScriptableObject.CreateInstance<GameSettings>().SwimPosY = 0;
        _font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        _font.name = "Game Font";

        // The island's top is at y = 1 and it reaches down to y = -11, so it counts as land.
        Box("Island Ground", new Vector3(0, -5, 0), new Vector3(100, 12, 100), false, "Default");
        Box("Office", new Vector3(20, 5, 0), new Vector3(10, 10, 10), false, "Default");
        Box("Desk Area", new Vector3(0, 1.5f, 0), new Vector3(4, 3, 4), true, "AreaTrigger");
        Box("Sea", new Vector3(0, -0.5f, 0), new Vector3(2000, 1, 2000), false, "Water");

        Player = Body(SteamHost.MyName, new Vector3(0, 1, 0), 0);
        (Focus = Player.AddComponent<PlayerFocusController>()).isOwner = true;
        (Movement = Player.AddComponent<PlayerMovementController>()).isOwner = true;
        var me = Player.AddComponent<PlayerController>();
        me.isOwner = true;
        me.PlayerNameText = NameTag(Player, "<color=#8cf>" + SteamHost.MyName);
        var tailRoot = Child(Player, "Tail Root", new Vector3(0, 0.8f, -0.3f));
        var tail = Child(tailRoot, "Tail", new Vector3(0, 0, -0.3f));
        Child(tail, "Tail Tip", new Vector3(0, 0, -0.3f));
        Player.AddComponent<PlayerCustomizationController>().OutfitMeshRenderers[OutfitType.Tail] = tail.AddComponent<Renderer>();
        Tail = tailRoot.AddComponent<EZSoftBone>();
        AreaChecker = Player.AddComponent<PlayerAreaChecker>();
        Roster(SteamHost.MyId, me);

        channels.MainFocusController = Focus;
        channels.MainMovementController = Movement;
        follow.FollowTarget = Player.transform;
        follow.Update();
        Focus.SetFocus();
    }

    // Another player, spawned at a place and heading, with a name tag, on the roster; again with the same id moves them.
    public static PlayerController Spawn(ulong id, string name, Vector3 at, float yaw)
    {
        var player = PlayerOf(id);
        if (player == null)
        {
            player = Body(name, at, yaw).AddComponent<PlayerController>();
            player.PlayerNameText = NameTag(player.gameObject, name);
            Roster(id, player);
        }

        player.gameObject.name = player.PlayerNameText.text = name;
        player.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
        return player;
    }

    // Another player's body on the roster, or null.
    public static PlayerController PlayerOf(ulong id)
    {
        var panel = NetworkSingleton<PlayerPanelController>.I;
        var index = id == SteamHost.MyId || panel == null ? -1 : panel.PlayerSteamIDs.IndexOf(id.ToString());
        return index >= 0 ? panel.PlayerControllers[index] : null;
    }

    // Takes another player out of the world and off the roster; false if they weren't spawned.
    public static bool Despawn(ulong id)
    {
        var player = PlayerOf(id);
        if (player == null) return false;
        var panel = NetworkSingleton<PlayerPanelController>.I;
        panel.PlayerControllers.RemoveAt(panel.PlayerSteamIDs.IndexOf(id.ToString()));
        panel.PlayerSteamIDs.Remove(id.ToString());
        Object.Destroy(player.gameObject);
        return true;
    }

    static T Make<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var child = new GameObject(name) { layer = parent.layer };
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = at;
        return child;
    }

    static void Box(string name, Vector3 at, Vector3 size, bool trigger, string layer)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        box.transform.position = at;
        var collider = box.AddComponent<BoxCollider>();
        (collider.size, collider.isTrigger) = (size, trigger);
    }

    // A player's body: on the Player layer, with the game's character capsule.
    static GameObject Body(string name, Vector3 at, float yaw)
    {
        var body = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        body.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
        var capsule = body.AddComponent<CharacterController>();
        (capsule.center, capsule.height, capsule.radius) = (new Vector3(0, 1, 0), 2, 0.4f);
        return body;
    }

    static TMP_Text NameTag(GameObject player, string text)
    {
        var tag = Child(player, "Name Tag", new Vector3(0, 2.4f, 0)).AddComponent<TextMeshPro>();
        (tag.font, tag.text) = (_font, text);
        return tag;
    }

    static void Roster(ulong id, PlayerController player)
    {
        var panel = NetworkSingleton<PlayerPanelController>.I;
        panel.PlayerSteamIDs.Add(id.ToString());
        panel.PlayerControllers.Add(player);
    }
}
