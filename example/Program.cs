// The host: loads the plug-in as BepInEx does, builds the scene, runs a frame a line, shows what a player would.
using System.Globalization;
using BepInEx;
using DalmeNo;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

// Starts from the stub's default config folder, the working directory's BepInEx/config; the tests
// pass their own folder.
var scene = new Scene(Paths.ConfigPath);
// Reads until end of input, and each line read becomes one frame plus any idle frames it asks for.
for (string line; (line = Console.ReadLine()) != null;) scene.Run(line);

public sealed class Scene
{
    public const float FrameTime = 1f / 60f;
    public readonly PlayerAvatar Local, Other;
    /// <summary>
    /// Each avatar's jaw, whose local rotation MouthAngle reads; the keys are also the avatars that
    /// Show reports on.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, GameObject> jaws = new();
    /// <summary>
    /// Gathers the game-side expression input from every frame of a line; the sorted set orders it
    /// and drops repeats before Show prints and clears it.
    /// </summary>
    private readonly SortedSet<string> gameInput = new();
    private string shownWindow = "";
    private GameObject plugin;
    /// <summary>
    /// How many entries of PhotonNetwork.sent have been printed already, so that Show prints only
    /// the new ones.
    /// </summary>
    private int eventsShown;

    public Scene(string configFolder)
    {
        // A new scene replaces the last one.
        foreach (GameObject old in GameObject.live.ToArray()) UnityEngine.Object.Destroy(old);
        // Set before Load, because the plug-in base class builds its config path from this folder
        // in its constructor.
        Paths.ConfigPath = configFolder;
        // A fresh keyboard and client come before the plug-in loads, so it subscribes to this
        // scene's client and sees no key state from an earlier scene.
        Keyboard.current = new Keyboard();
        PhotonNetwork.NetworkingClient = new LoadBalancingClient();
        PhotonNetwork.InRoom = true;
        PhotonNetwork.sent.Clear();
        var managers = new GameObject("Managers");
        // Their Awake fills the static instance fields that the line steps and Frame use.
        managers.AddComponent<InputManager>(); managers.AddComponent<ChatManager>(); managers.AddComponent<MenuManager>(); managers.AddComponent<AudioManager>();
        // Actor 1 is PhotonNetwork.LocalPlayer's number, so only Local's view is IsMine and
        // PlayerAvatar.instance becomes Local; Other, actor 2, is a remote player.
        Local = Avatar(1, 1001);
        Other = Avatar(2, 2001);
        Load();
    }

    private PlayerAvatar Avatar(int actor, int viewId)
    {
        var body = new GameObject("Player " + actor);
        PhotonView view = body.AddComponent<PhotonView>();
        // Must be set before PlayerAvatar is added below, since its Awake checks IsMine.
        view.ViewID = viewId; view.OwnerActorNr = actor;
        body.AddComponent<PlayerVoiceChat>();
        var head = new GameObject("Head");
        head.transform.SetParent(body.transform);
        var talk = head.AddComponent<PlayerAvatarTalkAnimation>();
        var jaw = new GameObject("Jaw");
        // Unity's serializer fills these from the avatar's prefab.
        AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "objectToRotate").SetValue(talk, jaw);
        // Maximum jaw angle in degrees; the tests expect -30 from MouthAngle at full loudness.
        AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "rotationMaxAngle").SetValue(talk, 30f);
        PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
        jaws[avatar] = jaw;
        return avatar;
    }

    // BepInEx adds each plug-in to its manager object.
    private void Load() => (plugin = new GameObject("BepInEx_Manager")).AddComponent<SoundboardPlugin>();

    /// <summary>
    /// Gives the angle only for a rotation about the x axis: a turn by θ is (sin θ/2, 0, 0, cos
    /// θ/2), so atan2(x, w) is θ/2 in radians, and times 360/π it is θ in degrees; Euler(-30, 0, 0)
    /// reads back as -30.
    /// </summary>
    public float MouthAngle(PlayerAvatar avatar) { Quaternion q = jaws[avatar].transform.localRotation; return MathF.Atan2(q.x, q.w) * 360f / MathF.PI; }

    public void Run(string lines) { foreach (string line in lines.Split('\n')) RunLine(line); }

    // A line is a frame: its keys and click after its toggles and events, then any idle frames.
    private void RunLine(string line)
    {
        // A blank line has no tokens, so it becomes a frame with no keys.
        string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var keys = new List<Key>();
        var steps = new List<Action>();
        (float, float)? click = null;
        float wait = 0f;
        int i = 0;
        // Pre-increments i, so an argument is consumed here and the loop's i++ steps past it; a
        // missing argument throws and the line is skipped.
        string Next() => tokens[++i];
        bool OnOff() => Next() switch { "on" => true, "off" => false, _ => throw new FormatException("Not on or off.") };
        float Number() => float.Parse(Next(), CultureInfo.InvariantCulture);
        try
        {
            for (; i < tokens.Length; i++)
            {
                switch (tokens[i])
                {
                    case "click": click = (Number(), Number()); break;
                    case "wait": wait += Number(); break;
                    // Changes are queued, not applied, so a line that fails to parse further on
                    // changes nothing.
                    case "chat": bool chat = OnOff(); steps.Add(() => ChatManager.instance.chatActive = chat); break;
                    case "typing": bool typing = OnOff(); steps.Add(() => MenuManager.instance.textInputActive = typing); break;
                    case "page": object page = OnOff() ? "page" : null; steps.Add(() => MenuManager.instance.currentMenuPage = page); break;
                    case "room": bool room = OnOff(); steps.Add(() => PhotonNetwork.InRoom = room); break;
                    case "event":
                        // Read left to right: sender, then tag, view ID and slot byte; "event 2 x
                        // 2001 0" gives Sender 2 and data {"x", 2001, (byte)0}.
                        var ev = new EventData { Code = 197, Sender = int.Parse(Next()), CustomData = new object[] { Next(), int.Parse(Next()), byte.Parse(Next()) } };
                        steps.Add(() => PhotonNetwork.NetworkingClient.OnEvent(ev));
                        break;
                    case "unload": steps.Add(() => UnityEngine.Object.Destroy(plugin)); break;
                    case "load": steps.Add(Load); break;
                    // The name check keeps out numeric tokens, which Enum.Parse would accept as a
                    // Key; names are case-sensitive, so "f8" is rejected.
                    default: keys.Add(Enum.GetNames<Key>().Contains(tokens[i]) ? Enum.Parse<Key>(tokens[i]) : throw new FormatException("Unknown.")); break;
                }
            }
        }
        catch (Exception e)
        {
            // After a failed Next, i can be one past the end, hence the Min.
            Console.WriteLine($"wrong token '{tokens[Math.Min(i, tokens.Length - 1)]}': {e.Message} Line skipped.");
            return;
        }
        // Steps run first, then the frame with this line's keys and click, then idle frames
        // without keys: wait 0.3 gives Round(18) = 18 frames, and the first idle frame releases
        // every held key.
        foreach (Action step in steps) step();
        Frame(keys, click);
        for (int n = (int)MathF.Round(wait / FrameTime); n > 0; n--) Frame([], null);
        Show();
    }

    private void Frame(List<Key> keys, (float, float)? click)
    {
        // Pressed before the engine frame so that Update sees this frame's keys; idle frames pass
        // a null click, so a click lasts one frame only.
        Keyboard.current.Press(keys);
        GUI.click = click;
        Engine.Frame(FrameTime);
        // The game polls its expression actions every frame.
        for (InputKey action = InputKey.Expression1; action <= InputKey.Expression6; action++)
        {
            // Polled through InputManager after the engine frame, so any patches on these methods
            // decide what is recorded.
            if (InputManager.instance.KeyDown(action)) gameInput.Add("down " + action);
            if (InputManager.instance.KeyHold(action)) gameInput.Add("held " + action);
            if (InputManager.instance.KeyUp(action)) gameInput.Add("up " + action);
        }
    }

    private void Show()
    {
        foreach (var (code, content, receivers) in PhotonNetwork.sent.Skip(eventsShown)) Console.WriteLine($"sent event {code} [{string.Join(", ", (object[])content)}] to {receivers}");
        eventsShown = PhotonNetwork.sent.Count;
        // An avatar is listed only once something has given it an AudioSource.
        foreach (PlayerAvatar avatar in jaws.Keys)
            if (avatar.GetComponent<AudioSource>() is AudioSource source) Console.WriteLine($"avatar {avatar.photonView.ViewID}: {(source.isPlaying ? $"playing '{source.clip.name}' at {source.time:0.00} s" : "silent")}, voice {avatar.GetComponent<PlayerVoiceChat>().clipLoudnessOverride:0.00}, mouth {MouthAngle(avatar):0.0} deg");
        if (gameInput.Count > 0) Console.WriteLine("game input: " + string.Join(", ", gameInput));
        gameInput.Clear();
        // GUI.drawn holds only the last frame's drawing; shownWindow also records an empty
        // listing, so a window that closes and reopens is printed again.
        string window = string.Join(Environment.NewLine, GUI.drawn);
        if (window != shownWindow && window != "") Console.WriteLine(window);
        shownWindow = window;
    }
}
