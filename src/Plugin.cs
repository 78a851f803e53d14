/*
 * Gives five rebindable keyboard slots that play a bundled WAV clip on the local player's avatar
 * and ask the other room members, through a Photon event, to play it on the sender's avatar. Awake
 * reads the slot keys and sounds from config, loads the clip and its loudness envelope, applies
 * the Harmony patches and subscribes to network events. After that, Update polls the slot keys
 * each frame and OnNetworkEvent replays the clip for remote senders. The InputManager prefixes
 * hide expression actions whose binding shares a physical key with an active slot, so one press
 * does not trigger both. SoundboardPlayer, added to an avatar on first use, plays the clip in 3D
 * and moves the avatar's mouth from the envelope, while an F8 window edits and saves the bindings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DalmeNo;

[BepInPlugin("local.velrirel.dalmeno", "DalmeNo", "1.0.0")]
public sealed class SoundboardPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here; the static helpers and
    /// patches treat null as "do nothing".
    /// </summary>
    internal static SoundboardPlugin Instance;
    /// <summary>
    /// Fallback key for each slot, used when the configured value does not parse or parses to
    /// Key.None.
    /// </summary>
    private static readonly Key[] Defaults = { Key.Numpad0, Key.Numpad9, Key.Numpad8, Key.Numpad7, Key.Numpad6 };
    /// <summary>
    /// Game actions the patches may suppress; IsNativeConflict skips these, so an expression key
    /// may be bound to a slot.
    /// </summary>
    private static readonly InputKey[] Expressions = { InputKey.Expression1, InputKey.Expression2, InputKey.Expression3, InputKey.Expression4, InputKey.Expression5, InputKey.Expression6 };
    private const byte EventCode = 197;
    /// <summary>
    /// An incoming event is handled only if both the code and this tag match.
    /// </summary>
    private const string EventTag = "local.velrirel.dalmeno.v1";
    /// <summary>
    /// The four arrays are parallel and indexed by slot 0 to 4; sounds only ever holds "ja" or
    /// "none".
    /// </summary>
    private readonly ConfigEntry<string>[] keyConfig = new ConfigEntry<string>[5];
    private readonly ConfigEntry<string>[] soundConfig = new ConfigEntry<string>[5];
    private readonly Key[] keys = new Key[5];
    private readonly string[] sounds = new string[5];
    /// <summary>
    /// Stays null if loading fails, which disables Update, OnNetworkEvent and OverrideExpression.
    /// </summary>
    private AudioClip jaClip;
    /// <summary>
    /// One loudness level per 882 samples, which is 1/50 s at 44.1 kHz; SoundboardPlayer reads it
    /// at 50 frames per second.
    /// </summary>
    private float[] jaEnvelope;
    private Harmony harmony;
    private bool menuOpen;
    /// <summary>
    /// -1 means no key capture is in progress; otherwise it is the slot waiting for a key.
    /// </summary>
    private int listeningSlot = -1;
    private Rect window = new(30, 90, 480, 360);
    /// <summary>
    /// Starts at -10 so the first press clears the 0.25 s cooldown.
    /// </summary>
    private float lastPlayed = -10f;

    private void Awake()
    {
        Instance = this;
        for (int slot = 0; slot < keys.Length; slot++)
        {
            keyConfig[slot] = Config.Bind("Soundboard", "Slot" + (slot + 1) + "Key", Defaults[slot].ToString(), "Keyboard key for this soundboard slot. Native gameplay keys are rejected.");
            soundConfig[slot] = Config.Bind("Soundboard", "Slot" + (slot + 1) + "Sound", slot == 0 ? "ja" : "none", "Only sounds shipped in the Sylarex package can be assigned.");
            // Parsing ignores case; conflicts are not checked here but on each press in Update.
            if (!Enum.TryParse(keyConfig[slot].Value, true, out keys[slot]) || keys[slot] == Key.None) keys[slot] = Defaults[slot];
            // Any stored value other than "ja" is treated as an empty slot.
            sounds[slot] = soundConfig[slot].Value == "ja" ? "ja" : "none";
        }
        try
        {
            string pluginDir = Path.GetDirectoryName(GetType().Assembly.Location);
            // The clip is looked up relative to the plugin assembly's own folder.
            jaClip = LoadWav(Path.Combine(pluginDir, "soundboard", "07_ja.wav"), out jaEnvelope);
            harmony = new Harmony("local.velrirel.dalmeno");
            harmony.PatchAll(GetType().Assembly);
            PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
            Logger.LogInfo("Soundboard ready: 0/9/8/7/6 slots, F8 binding menu, supplied 07_ja clip.");
        }
        catch (Exception e)
        {
            Logger.LogError("Soundboard could not initialize: " + e);
            // Removes patches that were already applied if a later step threw.
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    private void OnDestroy()
    {
        if (PhotonNetwork.NetworkingClient != null) PhotonNetwork.NetworkingClient.EventReceived -= OnNetworkEvent;
        if (harmony != null) harmony.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || jaClip == null) return;
        // F8 works whether the menu is open or closed, and it always cancels a pending key
        // capture.
        if (keyboard.f8Key.wasPressedThisFrame) { menuOpen = !menuOpen; listeningSlot = -1; }
        // While the menu is open, slot keys do not play; they are only captured for the slot being
        // rebound.
        if (menuOpen) { if (listeningSlot >= 0) CaptureKey(keyboard); return; }
        PlayerAvatar avatar = PlayerAvatar.instance;
        // Only the locally owned avatar plays, and never while chat, a game menu or text input is
        // active.
        if (avatar == null || avatar.photonView == null || !avatar.photonView.IsMine || UiBlocked()) return;
        for (int slot = 0; slot < keys.Length; slot++)
        {
            // Conflicts are checked at press time because the game's own bindings can change after
            // a slot is set.
            if (sounds[slot] != "ja" || IsNativeConflict(keys[slot])) continue;
            KeyControl control = keyboard[keys[slot]];
            // The cooldown is shared by all slots: a press at 1.00 s plays, one at 1.20 s is
            // ignored (0.20 < 0.25), and one at 1.26 s plays.
            if (control == null || !control.wasPressedThisFrame || Time.unscaledTime - lastPlayed < 0.25f) continue;
            lastPlayed = Time.unscaledTime;
            SoundboardPlayer player = avatar.GetComponent<SoundboardPlayer>() ?? avatar.gameObject.AddComponent<SoundboardPlayer>();
            player.Play(jaClip, jaEnvelope);
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(EventCode, new object[] { EventTag, avatar.photonView.ViewID, (byte)slot }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // At most one slot fires per frame.
            break;
        }
    }

    private void OnNetworkEvent(EventData ev)
    {
        // Rejects any payload that is not exactly tag, int view ID and an in-range byte slot; the
        // slot is only range-checked, and the clip played is always jaClip.
        if (ev.Code != EventCode || jaClip == null || !(ev.CustomData is object[] data) || data.Length != 3 || !(data[0] is string tag) || tag != EventTag || !(data[1] is int viewId) || !(data[2] is byte slot) || slot >= keys.Length) return;
        PhotonView view = PhotonView.Find(viewId);
        PlayerAvatar avatar = view == null ? null : view.GetComponent<PlayerAvatar>();
        // Ignores the local view and any event whose sender does not own the view, so a client can
        // only trigger the sound on its own avatar.
        if (avatar == null || view.IsMine || view.OwnerActorNr != ev.Sender) return;
        SoundboardPlayer player = avatar.GetComponent<SoundboardPlayer>() ?? avatar.gameObject.AddComponent<SoundboardPlayer>();
        player.Play(jaClip, jaEnvelope);
    }

    /// <summary>
    /// Returns true when the plugin is gone or its menu is open, chat is active, or the game's menu
    /// has text input or an open page. Those last two are read from private fields by reflection,
    /// and a check is skipped if its field is not found.
    /// </summary>
    internal static bool UiBlocked()
    {
        if (Instance == null || Instance.menuOpen) return true;
        if (ChatManager.instance != null && ChatManager.instance.StateIsActive()) return true;
        if (MenuManager.instance != null)
        {
            FieldInfo text = AccessTools.Field(typeof(MenuManager), "textInputActive");
            if (text != null && (bool)text.GetValue(MenuManager.instance)) return true;
            FieldInfo page = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
            if (page != null && page.GetValue(MenuManager.instance) != null) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the last path segment, e.g. "/Keyboard/numpad0" gives "numpad0"; null or empty input
    /// gives "".
    /// </summary>
    private static string Leaf(string path) => string.IsNullOrEmpty(path) ? "" : path.Substring(path.LastIndexOf('/') + 1);
    /// <summary>
    /// Matches only the final segment of each effective binding path against the key's control
    /// path, so the device prefix is ignored; any exception counts as no match.
    /// </summary>
    private static bool ActionUses(Key key, InputKey actionKey)
    {
        InputManager manager = InputManager.instance;
        Keyboard keyboard = Keyboard.current;
        if (manager == null || keyboard == null) return false;
        try
        {
            var action = manager.GetAction(actionKey);
            if (action == null) return false;
            string physical = Leaf(keyboard[key].path);
            foreach (var binding in action.bindings)
                if (string.Equals(Leaf(binding.effectivePath), physical, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }
    private static bool IsNativeConflict(Key key)
    {
        // Digit1–3, F8 and Escape are always reserved, as is any key bound to a non-expression
        // game action.
        if (key == Key.Digit1 || key == Key.Digit2 || key == Key.Digit3 || key == Key.F8 || key == Key.Escape) return true;
        foreach (InputKey action in Enum.GetValues(typeof(InputKey)))
            if (Array.IndexOf(Expressions, action) < 0 && ActionUses(key, action)) return true;
        return false;
    }

    /// <summary>
    /// True only for an expression action bound to the key of an active, non-conflicting slot;
    /// while the UI is blocked the game reads expression keys normally.
    /// </summary>
    internal static bool OverrideExpression(InputKey action)
    {
        if (Instance == null || Instance.jaClip == null || UiBlocked() || Array.IndexOf(Expressions, action) < 0) return false;
        for (int slot = 0; slot < Instance.keys.Length; slot++)
            if (Instance.sounds[slot] == "ja" && !IsNativeConflict(Instance.keys[slot]) && ActionUses(Instance.keys[slot], action)) return true;
        return false;
    }

    /// <summary>
    /// Escape cancels the capture. A reserved key is logged and capture continues. A key already
    /// used by another slot is ignored silently. Otherwise the key is stored, saved to config, and
    /// capture ends.
    /// </summary>
    private void CaptureKey(Keyboard keyboard)
    {
        foreach (KeyControl control in keyboard.allKeys)
        {
            if (!control.wasPressedThisFrame) continue;
            Key pressed = control.keyCode;
            if (pressed == Key.Escape) { listeningSlot = -1; return; }
            if (pressed == Key.F8 || IsNativeConflict(pressed)) { Logger.LogWarning("Soundboard key conflicts with a game control: " + pressed); return; }
            for (int slot = 0; slot < keys.Length; slot++) if (slot != listeningSlot && keys[slot] == pressed) return;
            keys[listeningSlot] = pressed; keyConfig[listeningSlot].Value = pressed.ToString(); listeningSlot = -1; Config.Save();
            break;
        }
    }

    private void OnGUI()
    {
        // GUI.Window returns the dragged rectangle, so it is stored back to keep the window where
        // it was moved.
        if (menuOpen) window = GUI.Window(827104, window, DrawWindow, "DalmeNo - bindings");
    }

    private void DrawWindow(int id)
    {
        GUI.Label(new Rect(16, 30, 440, 40), "Only supplied sounds can be assigned. Weapon and item keys stay reserved.");
        for (int slot = 0; slot < keys.Length; slot++)
        {
            // Rows are 49 px apart, so slot 5 sits at y = 78 + 4 × 49 = 274.
            float y = 78 + 49 * slot;
            GUI.Label(new Rect(16, y, 60, 30), "Slot " + (slot + 1));
            if (GUI.Button(new Rect(80, y, 130, 28), listeningSlot == slot ? "Press a key..." : keys[slot].ToString())) listeningSlot = slot;
            GUI.Label(new Rect(222, y, 90, 30), sounds[slot] == "ja" ? "07_ja" : "Empty");
            // Toggles the slot between "ja" and "none" and saves at once.
            if (GUI.Button(new Rect(318, y, 140, 28), sounds[slot] == "ja" ? "Clear sound" : "Assign 07_ja"))
            { sounds[slot] = sounds[slot] == "ja" ? "none" : "ja"; soundConfig[slot].Value = sounds[slot]; Config.Save(); }
        }
        if (GUI.Button(new Rect(350, 326, 108, 26), "Close (F8)")) { menuOpen = false; listeningSlot = -1; }
        // Only the 25 px title strip drags the window.
        GUI.DragWindow(new Rect(0, 0, 480, 25));
    }

    /// <summary>
    /// Walks the RIFF chunks, accepts only 44.1 kHz 16-bit mono PCM, and returns the clip together
    /// with its envelope.
    /// </summary>
    private static AudioClip LoadWav(string path, out float[] envelope)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // 44 bytes is the smallest canonical header.
        if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") throw new Exception("Invalid soundboard WAV.");
        int format = 0, channels = 0, rate = 0, bits = 0, offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            string tag = Encoding.ASCII.GetString(bytes, offset, 4);
            int size = BitConverter.ToInt32(bytes, offset + 4);
            // The size is read as signed; the 8L makes the bounds sum long so a large size cannot
            // overflow.
            if (size < 0 || offset + 8L + size > bytes.Length) throw new Exception("Invalid WAV chunk.");
            // Offsets are from the chunk start: audio format at +8, channels at +10, sample rate
            // at +12, bits per sample at +22.
            if (tag == "fmt " && size >= 16) { format = BitConverter.ToInt16(bytes, offset + 8); channels = BitConverter.ToInt16(bytes, offset + 10); rate = BitConverter.ToInt32(bytes, offset + 12); bits = BitConverter.ToInt16(bytes, offset + 22); }
            if (tag == "data")
            {
                // A data chunk that comes before fmt fails here, because format is still 0.
                if (format != 1 || channels != 1 || bits != 16 || rate != 44100 || size <= 0 || size % 2 != 0) throw new Exception("Soundboard WAV must be 44.1 kHz 16-bit mono PCM.");
                float[] samples = new float[size / 2];
                // Ceiling division: 10000 samples give (10000 + 881) / 882 = 12 frames, where the
                // last frame holds 298 samples.
                envelope = new float[(samples.Length + 881) / 882];
                // Samples are scaled into [-1, 1) by 32768, and their squares are summed per
                // frame.
                for (int i = 0; i < samples.Length; i++) { float value = BitConverter.ToInt16(bytes, offset + 8 + i * 2) / 32768f; samples[i] = value; envelope[i / 882] += value * value; }
                // Takes the RMS of each frame, dividing the last one by its real count (298 in the
                // example), then multiplies by 3 and clamps to 0–1.
                for (int i = 0; i < envelope.Length; i++) envelope[i] = Mathf.Clamp01(Mathf.Sqrt(envelope[i] / Mathf.Min(882, samples.Length - i * 882)) * 3f);
                AudioClip clip = AudioClip.Create("Sylarex supplied 07_ja", samples.Length, 1, rate, false); clip.SetData(samples, 0); return clip;
            }
            // RIFF chunks are padded to an even length.
            offset += 8 + size + (size & 1);
        }
        throw new Exception("Soundboard WAV has no samples.");
    }
}

/// <summary>
/// When OverrideExpression is true, the original method is skipped and the game sees the expression
/// key as not pressed.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.KeyDown))]
internal static class ExpressionDownPatch
{
    private static bool Prefix(InputKey key, ref bool __result)
    {
        if (!SoundboardPlugin.OverrideExpression(key)) return true;
        __result = false;
        return false;
    }
}
/// <summary>
/// The same check applies to the held state.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.KeyHold))]
internal static class ExpressionHoldPatch
{
    private static bool Prefix(InputKey key, ref bool __result)
    {
        if (!SoundboardPlugin.OverrideExpression(key)) return true;
        __result = false;
        return false;
    }
}
/// <summary>
/// The same check applies to the release.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.KeyUp))]
internal static class ExpressionUpPatch
{
    private static bool Prefix(InputKey key, ref bool __result)
    {
        if (!SoundboardPlugin.OverrideExpression(key)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// Each avatar gets one of these on first play; it plays the clip in 3D and, until shortly after
/// the clip ends, drives the voice loudness and mouth rotation from the envelope.
/// </summary>
internal sealed class SoundboardPlayer : MonoBehaviour
{
    private AudioSource source;
    private float[] envelope;
    private PlayerVoiceChat voice;
    private PlayerAvatarTalkAnimation[] mouths;
    private float closeUntil;

    internal void Play(AudioClip clip, float[] levels)
    {
        // The source is created once and reused: fully 3D, linear falloff to 18 m, no Doppler, and
        // routed to the game's mixer group when one exists.
        if (source == null)
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 18f;
            source.dopplerLevel = 0f;
            if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }
        envelope = levels;
        // A new play restarts the clip instead of layering a second copy.
        source.Stop();
        source.clip = clip;
        source.volume = 1f;
        source.Play();
        // The extra 0.2 s lets the mouth close after playback ends, since the level drops to 0
        // once the source stops.
        closeUntil = Time.time + clip.length + 0.2f;
    }

    private void LateUpdate()
    {
        if (source == null || Time.time > closeUntil) return;
        float level = 0f;
        if (source.isPlaying && envelope != null && envelope.Length > 0)
            level = envelope[Mathf.Clamp((int)(source.time * 50f), 0, envelope.Length - 1)];
        if (voice == null)
        {
            PlayerAvatar avatar = GetComponent<PlayerAvatar>();
            // The voice component is looked up through a private field and retried each frame
            // until it is found.
            if (avatar != null) voice = AccessTools.Field(typeof(PlayerAvatar), "voiceChat").GetValue(avatar) as PlayerVoiceChat;
        }
        if (voice != null && level > 0f) voice.OverrideClipLoudnessAnimationValue(level);
        // The mouth list is cached, and re-queried only while it is empty.
        if (mouths == null || mouths.Length == 0) mouths = GetComponentsInChildren<PlayerAvatarTalkAnimation>(true);
        foreach (PlayerAvatarTalkAnimation mouth in mouths)
        {
            if (mouth == null) continue;
            GameObject target = AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "objectToRotate").GetValue(mouth) as GameObject;
            if (target == null) continue;
            float maxAngle = (float)AccessTools.Field(typeof(PlayerAvatarTalkAnimation), "rotationMaxAngle").GetValue(mouth);
            // The mouth opens fully at level 0.25 or above; a level of 0.1 gives 40% of the
            // negative maximum angle.
            float angle = Mathf.Lerp(0f, -maxAngle, Mathf.Clamp01(level * 4f));
            // Blend factor is 100 × deltaTime clamped to 1, so it snaps at 60 fps (1.67 → 1) and
            // only eases above 100 fps (0.5 at 200 fps).
            target.transform.localRotation = Quaternion.Slerp(target.transform.localRotation, Quaternion.Euler(angle, 0f, 0f), Mathf.Clamp01(100f * Time.deltaTime));
        }
    }
}
