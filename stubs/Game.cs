// Stand-in for the game's own classes that the plug-in reads or patches: avatars and managers.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

public enum InputKey { Jump, Interact, Chat, Expression1, Expression2, Expression3, Expression4, Expression5, Expression6 }

public sealed class InputManager : MonoBehaviour
{
    public static InputManager instance;
    // Expression1..6 are on Numpad1..6.
    private static Key Binding(InputKey key) => key switch { InputKey.Jump => Key.Space, InputKey.Interact => Key.E, InputKey.Chat => Key.T, _ => Key.Numpad1 + (key - InputKey.Expression1) };
    private void Awake() => instance = this;
    public InputAction GetAction(InputKey key) => new() { bindings = new[] { new InputBinding { effectivePath = "<Keyboard>/" + Keyboard.current[Binding(key)].name } } };
    // Kept out of line so that patches on them take effect.
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyDown(InputKey key) => Keyboard.current[Binding(key)].wasPressedThisFrame;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyHold(InputKey key) => Keyboard.current[Binding(key)].isPressed;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyUp(InputKey key) => Keyboard.current[Binding(key)].wasReleasedThisFrame;
}

public sealed class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    private void Awake() => instance = this;
    public bool StateIsActive() => chatActive;
}

public sealed class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public bool textInputActive;
    public object currentMenuPage;
    private void Awake() => instance = this;
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup = new();
    private void Awake() => instance = this;
}

// Added after its PhotonView and PlayerVoiceChat.
public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    private PlayerVoiceChat voiceChat;
    private void Awake() { photonView = GetComponent<PhotonView>(); voiceChat = GetComponent<PlayerVoiceChat>(); if (photonView.IsMine) instance = this; }
}

public sealed class PlayerVoiceChat : MonoBehaviour
{
    public float clipLoudnessOverride;
    public void OverrideClipLoudnessAnimationValue(float value) => clipLoudnessOverride = value;
}

#pragma warning disable CS0169
public sealed class PlayerAvatarTalkAnimation : MonoBehaviour
{
    private GameObject objectToRotate;
    private float rotationMaxAngle;
}
