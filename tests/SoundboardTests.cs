/*
 * Drives the plug-in through the example host's Scene, one frame per input line, and checks what a
 * player would notice: log lines, the drawn GUI, events recorded in PhotonNetwork.sent, the
 * avatars' AudioSource, voice loudness and mouth angle, and the saved config file. Console output
 * goes into a StringWriter kept per test instance. Start writes the config and, when given, a
 * replacement WAV before it builds the Scene, because the plug-in reads both when it loads.
 * Dispose writes the original WAV bytes back so that the next test starts from the same sound.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DalmeNo.Tests;

// Each test builds the example host's scene and plays it a frame a line, as a player would.
public sealed class SoundboardTests : IDisposable
{
    /// <summary>
    /// First element of every event payload; events that carry another tag are expected to be
    /// dropped.
    /// </summary>
    private const string Tag = "local.velrirel.dalmeno.v1";
    private static readonly string WavPath = Path.Combine(AppContext.BaseDirectory, "soundboard", "07_ja.wav");
    private readonly byte[] placeholder = File.ReadAllBytes(WavPath);
    /// <summary>
    /// The file the BepInEx stub opens: the folder passed to Scene, plus the plug-in's GUID and
    /// ".cfg".
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "local.velrirel.dalmeno.cfg");
    private readonly StringWriter output = new();

    public SoundboardTests() => Console.SetOut(output);

    public void Dispose() => File.WriteAllBytes(WavPath, placeholder);

    /// <summary>
    /// The config always starts with a [Soundboard] header, so the stub stores each line as
    /// "Soundboard.Key".
    /// </summary>
    private Scene Start(string config = "", byte[] wav = null, string input = "")
    {
        File.WriteAllText(ConfigPath, "[Soundboard]\n" + config);
        if (wav != null) File.WriteAllBytes(WavPath, wav);
        var scene = new Scene(AppContext.BaseDirectory);
        scene.Run(input);
        return scene;
    }

    /// <summary>
    /// An avatar that has no AudioSource counts as not playing.
    /// </summary>
    private static bool Playing(PlayerAvatar avatar) => avatar.GetComponent<AudioSource>()?.isPlaying == true;
    /// <summary>
    /// Takes the text between the first pair of quotes in entries such as: button "text" rect.
    /// </summary>
    private static string[] Buttons() => GUI.drawn.Where(d => d.StartsWith("button")).Select(d => d.Split('"')[1]).ToArray();
    // A square wave whose RMS is level / 32768.
    private static byte[] Samples(int count, short level) => Enumerable.Range(0, count).SelectMany(i => BitConverter.GetBytes((short)(i % 2 == 0 ? level : -level))).ToArray();
    // An optional chunk, then fmt (PCM, mono, 44100 Hz, 16-bit) at 12 and data at 36 past it.
    private static byte[] Wav(byte[] pcm, params byte[] chunk) => [.. "RIFF"u8, .. BitConverter.GetBytes(36 + chunk.Length + pcm.Length), .. "WAVE"u8, .. chunk, .. "fmt "u8, 16, 0, 0, 0, 1, 0, 1, 0, 0x44, 0xAC, 0, 0, 0, 0, 0, 0, 0, 0, 16, 0, .. "data"u8, .. BitConverter.GetBytes(pcm.Length), .. pcm];

    [Fact]
    public void LoadBindsTheDefaultSlots()
    {
        Start(input: "F8");
        Assert.Contains("[Info   :DalmeNo] Soundboard ready", output.ToString());
        Assert.Equal(["Numpad0", "Clear sound", "Numpad9", "Assign 07_ja", "Numpad8", "Assign 07_ja", "Numpad7", "Assign 07_ja", "Numpad6", "Assign 07_ja", "Close (F8)"], Buttons());
    }

    [Fact]
    public void BadOrMissingWavLeavesThePluginInertAndOddChunksAreSkipped()
    {
        byte[] pcm = Samples(882, 1000), notWave = Wav(pcm), stereo = Wav(pcm), overrun = Wav(pcm);
        // With no extra chunk, byte 8 starts "WAVE" and byte 22 is the channel count. Byte 42 is
        // the third byte of the data size, which changes 1764 to 1764 + 65536 = 67300, more than
        // the file holds.
        notWave[8] = (byte)'X';
        stereo[22] = 2;
        overrun[42] = 1;
        // Each broken file loads in its own scene and logs its own error; deleting the file
        // afterwards makes a fourth case.
        foreach (byte[] wav in new[] { notWave, stereo, overrun }) Start(wav: wav);
        File.Delete(WavPath);
        Scene scene = Start("Slot5Sound = ja\n", null, $"F8\nevent 2 {Tag} 2001 0\nNumpad6");
        foreach (string error in new[] { "Exception: Invalid soundboard WAV.", "Exception: Soundboard WAV must be", "Exception: Invalid WAV chunk.", "IO.FileNotFound" })
            Assert.Contains("[Error  :DalmeNo] Soundboard could not initialize: System." + error, output.ToString());
        // Because the plug-in did not start, nothing is drawn and Numpad6 reaches the game as
        // Expression6.
        Assert.True(GUI.drawn.Count == 0 && InputManager.instance.KeyDown(InputKey.Expression6));
        Assert.False(Playing(scene.Local) || Playing(scene.Other));
        // A LIST chunk of declared size 3 is followed by four bytes, since RIFF pads odd-sized
        // chunks to an even length.
        Start(wav: Wav(pcm, [.. "LIST"u8, 3, 0, 0, 0, 0, 0, 0, 0]));
        Assert.Contains("Soundboard ready", output.ToString());
    }

    [Fact]
    public void SlotKeyPlaysFromTheLocalAvatarAndTellsTheRoomIfInOne()
    {
        Scene scene = Start(input: "Numpad0");
        AudioSource source = scene.Local.GetComponent<AudioSource>();
        Assert.True(source.isPlaying && source.clip.name.EndsWith("07_ja") && !Playing(scene.Other));
        // Expected: fully 3D sound, linear rolloff out to 18, routed through the game's master
        // sound group.
        Assert.Equal((1f, AudioRolloffMode.Linear, 18f, AudioManager.instance.SoundMasterGroup), (source.spatialBlend, source.rolloffMode, source.maxDistance, source.outputAudioMixerGroup));
        Assert.Equal((197, Photon.Realtime.ReceiverGroup.Others), (PhotonNetwork.sent.Single().code, PhotonNetwork.sent[0].receivers));
        // Payload: tag, the local avatar's view ID 1001, and slot index 0.
        Assert.Equal(new object[] { Tag, 1001, (byte)0 }, (object[])PhotonNetwork.sent[0].content);
        // 0.3 s is 18 idle frames. Then, with no room, Numpad0 restarts the clip, which is about
        // 1/60 s in by the check, and no second event is sent.
        scene.Run("wait 0.3\nroom off Numpad0");
        Assert.True(source.isPlaying && source.time < 0.1f && PhotonNetwork.sent.Count == 1);
    }

    [Theory]
    [InlineData("chat on")]
    [InlineData("typing on")]
    [InlineData("page on")]
    [InlineData("F8")]
    public void OpenUiStopsPlayback(string ui)
    {
        Assert.False(Playing(Start(input: ui + "\nNumpad0").Local));
    }

    [Fact]
    public void BindingWindowAssignsASoundThatIsSavedAndReadOnNextLoad()
    {
        // The config file is already written after the click, without the window being closed
        // first.
        Scene scene = Start(input: "F8\nclick 400 230");
        Assert.Contains("Slot2Sound = ja", File.ReadAllText(ConfigPath));
        scene.Run("click 400 430\nunload");
        Assert.Empty(GUI.drawn);
        // Load runs before this frame's keys, so the fresh plug-in reads the saved Slot2Sound, and
        // Numpad9, slot 2's default key, plays it.
        scene.Run("load Numpad9");
        Assert.True(Playing(scene.Local));
    }

    [Fact]
    public void RebindTakesTheNextFreeKeyAndSavesItButEscapeCancels()
    {
        Scene scene = Start(input: "F8\nclick 150 180\nEscape");
        Assert.Equal("Numpad0", Buttons()[0]);
        scene.Run("click 150 180\nDigit1\nE\nNumpad9");
        // Two warnings split the output into three parts: Digit1 and E each conflict with a game
        // control, while Numpad9, already slot 2's key, adds no warning and leaves the slot
        // waiting.
        Assert.Equal(3, output.ToString().Split("[Warning:DalmeNo] Soundboard key conflicts with a game control").Length);
        Assert.Equal("Press a key...", Buttons()[0]);
        // K is accepted and saved; F8 closes the window, and K then plays.
        scene.Run("K\nF8\nK");
        Assert.Contains("Slot1Key = K", File.ReadAllText(ConfigPath));
        Assert.True(Playing(scene.Local));
    }

    [Fact]
    public void EventFromAnotherPlayerPlaysOnTheirAvatar()
    {
        Scene scene = Start(input: $"event 2 {Tag} 2001 4");
        Assert.True(Playing(scene.Other) && !Playing(scene.Local));
    }

    [Fact]
    public void MalformedForeignAndMisdirectedEventsAreDropped()
    {
        // Each line breaks one rule: an unknown tag, a sender that does not own view 2001, the
        // local actor as sender, slot 5, and a view ID that does not exist.
        Scene scene = Start(input: $"event 2 other.tag 2001 0\nevent 3 {Tag} 2001 0\nevent 1 {Tag} 1001 0\nevent 2 {Tag} 2001 5\nevent 2 {Tag} 999 0");
        // The slot is a boxed int here rather than a byte.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 197, Sender = 2, CustomData = new object[] { Tag, 2001, 0 } });
        Assert.Null(scene.Other.GetComponent<AudioSource>() ?? scene.Local.GetComponent<AudioSource>());
    }

    [Fact]
    public void SlotKeyWithASoundHidesItsExpressionFromTheGame()
    {
        // Numpad6 is slot 5's default key, now with a sound; Numpad5 moves to slot 4, which has
        // none, and Numpad4 is not a slot key.
        Scene scene = Start("Slot4Key = Numpad5\nSlot5Sound = ja\n", null, "Numpad6 Numpad5 Numpad4");
        InputManager input = InputManager.instance;
        Assert.False(input.KeyDown(InputKey.Expression6) || input.KeyHold(InputKey.Expression6));
        Assert.True(input.KeyDown(InputKey.Expression5) && input.KeyDown(InputKey.Expression4));
        // A frame with no keys releases Numpad6, and the release is hidden from the game too.
        scene.Run("");
        Assert.False(input.KeyUp(InputKey.Expression6));
        // With chat open, the slot key passes through to the game.
        scene.Run("chat on Numpad6");
        Assert.True(input.KeyDown(InputKey.Expression6));
    }

    [Fact]
    public void PlayingClipDrivesTheVoiceAndOpensThenClosesTheMouth()
    {
        // 4410 samples at level 20000 are 0.1 s with RMS 20000/32768 ≈ 0.61. Three times that is
        // about 1.83, which is clamped to 1, and the jaw opens to the full -30 degrees set in the
        // host.
        Scene scene = Start("", Wav(Samples(4410, 20000)), "Numpad0");
        Assert.Equal(1f, scene.Local.GetComponent<PlayerVoiceChat>().clipLoudnessOverride);
        Assert.Equal(-30f, scene.MouthAngle(scene.Local), 2);
        scene.Run("wait 0.5");
        // Half a second is past the 0.1 s clip, so the mouth is closed again.
        Assert.Equal(0f, scene.MouthAngle(scene.Local), 2);
    }

    [Fact]
    public void UnloadUnsubscribesAndRemovesThePatches()
    {
        Assert.False(Playing(Start(input: $"unload\nevent 2 {Tag} 2001 0").Other));
        Assert.False(Harmony.HasAnyPatches("local.velrirel.dalmeno"));
    }

    [Fact]
    public void StoredKeysFallBackUnknownSoundsAreEmptyAndReservedOrGameBoundKeysNeverPlay()
    {
        // Bogus and None fall back to the default keys Numpad0 and Numpad9; the unknown sound
        // "loud" leaves slot 2 empty; Digit1 and E are keys that never play.
        Scene scene = Start("Slot1Key = Bogus\nSlot2Key = None\nSlot2Sound = loud\nSlot3Key = Digit1\nSlot3Sound = ja\nSlot4Key = E\nSlot4Sound = ja\n", null, "F8");
        Assert.Equal(["Numpad0", "Clear sound", "Numpad9", "Assign 07_ja"], Buttons()[..4]);
        scene.Run("F8\nDigit1\nE");
        Assert.Null(scene.Local.GetComponent<AudioSource>());
    }

    [Fact]
    public void SlotsShareAQuarterSecondCooldownAndFireOneAFrame()
    {
        // In one frame, Numpad0 (slot 0) wins over Numpad9. The next Numpad9 comes 13 frames
        // later, about 0.217 s, inside the cooldown. The last comes 20 frames after the first,
        // about 0.333 s, and fires slot 1.
        Start("Slot2Sound = ja\n", null, "Numpad9 Numpad0\nwait 0.2\nNumpad9\nwait 0.1\nNumpad9");
        Assert.Equal(new byte[] { 0, 1 }, PhotonNetwork.sent.Select(e => (byte)((object[])e.content)[2]));
    }

    [Fact]
    public void EnvelopeIsThreeTimesEachBucketsRmsClampedWithAPartialLastBucket()
    {
        // 1764 loud samples (0.04 s) are followed by 600 samples at level 4000. "Numpad0\n\n" runs
        // three frames, all still in the loud part.
        Scene scene = Start("", Wav([.. Samples(1764, 20000), .. Samples(600, 4000)]), "Numpad0\n\n");
        PlayerVoiceChat voice = scene.Local.GetComponent<PlayerVoiceChat>();
        Assert.Equal(1f, voice.clipLoudnessOverride);
        scene.Run("");
        // One more frame reaches the quiet tail: 3 × 4000/32768 ≈ 0.366.
        Assert.Equal(3 * 4000 / 32768f, voice.clipLoudnessOverride, 4);
    }
}
