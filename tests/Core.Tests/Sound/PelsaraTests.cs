/*
 * Tests the static PELSARA sound engine: listener updates, 2D playback from files and from memory,
 * 3D sources, pausing, and the rule that nothing works before Init and nothing after Shutdown. The
 * FMOD objects used here expose a State object, and the tests read channel volume, pitch, position
 * and pause flags from it. The static constructor initializes the engine once for every test.
 * Because the engine keeps its caches, tests use distinct file names and memory keys, and they
 * stop looping sounds they start. WaitAndUpdate lets short sounds run out and then calls Update so
 * the engine sees that they ended.
 */
using System.Reflection;
using System.Runtime.Loader;
using FMOD;
using PELSARA;
using Xunit;
using Engine = PELSARA.PELSARA;

namespace Core.Tests.Sound;

/// <summary>
/// The engine is static and Shutdown is final, so these tests share one initialized engine; the
/// lifecycle test runs a fresh copy of PELSARA in its own AssemblyLoadContext.
/// </summary>
public class PelsaraTests
{
    private static readonly VECTOR Zero = default;
    private static readonly string Dir = Directory.CreateTempSubdirectory("pelsara").FullName;

    /// <summary>
    /// The forward direction is +z. Every later test in this class, except the lifecycle one,
    /// relies on this initialization.
    /// </summary>
    static PelsaraTests() => Engine.Init(Zero, Zero, V(0, 0, 1));

    private static VECTOR V(float x, float y, float z) => new VECTOR { x = x, y = y, z = z };

    /// <summary>A PCM (format 1) or compressed-format WAVE of the given length: 8 kHz, mono, 16 bit.</summary>
    internal static byte[] Wav(int ms, ushort format = 1)
    {
        // At 8000 samples per second with 2 bytes each, one millisecond is 16 bytes, so 60 ms
        // gives 960 bytes of audio.
        int dataSize = 16 * ms;
        using var ms2 = new MemoryStream();
        using var w = new BinaryWriter(ms2);
        // The RIFF size counts everything after its own 8-byte header: "WAVE" (4 bytes), the fmt
        // chunk (8 + 16 bytes) and the data header (8 bytes), which is 36, plus the data itself.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + dataSize); w.Write("WAVE"u8.ToArray());
        // The fmt chunk fields are: chunk size 16, format tag, 1 channel, 8000 Hz, 16000 bytes per
        // second, block align 2 and 16 bits per sample.
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write(format); w.Write((ushort)1); w.Write(8000); w.Write(16000); w.Write((ushort)2); w.Write((ushort)16);
        // The samples are all zero, which is silence; only the length matters to these tests.
        w.Write("data"u8.ToArray()); w.Write(dataSize); w.Write(new byte[dataSize]);
        return ms2.ToArray();
    }

    private static string WavFile(string name, int ms, ushort format = 1)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, Wav(ms, format));
        return path;
    }

    private static void WaitAndUpdate(int ms)
    {
        // The sleep must be longer than the sound, because playback only counts as ended at the
        // Update after the end is reached.
        Thread.Sleep(ms);
        Engine.Update();
    }

    [Fact]
    public void Init_again_and_the_Update_calls_move_the_listener()
    {
        // Calling Init again on a running engine replaces the listener values instead of failing.
        // The up vector comes out as +y even though it is not passed in.
        Engine.Init(V(1, 2, 3), V(0, 0, 5), V(0, 0, 4));
        var listener = Engine.fmodSystem.State;
        Assert.Equal((1f, 5f, 1f), (listener.ListenerPos.x, listener.ListenerVel.z, listener.ListenerForward.z));
        Assert.Equal(1f, listener.ListenerUp.y);

        Engine.UpdatePosition(V(7, 0, 0));
        Engine.UpdateSpeed(V(0, 3, 0));
        // The direction (3,0,4) has length 5 and is normalized to (0.6,0,0.8).
        Engine.UpdateDirection(V(3, 0, 4));
        Assert.Equal((7f, 3f, 0.6f, 0.8f), (listener.ListenerPos.x, listener.ListenerVel.y, listener.ListenerForward.x, listener.ListenerForward.z));

        // A zero direction falls back to +z instead of being normalized.
        Engine.UpdateDirection(Zero);
        Assert.Equal((0f, 0f, 1f), (listener.ListenerForward.x, listener.ListenerForward.y, listener.ListenerForward.z));
        // The listener state object is kept across Init and the update calls, not replaced.
        Assert.Same(listener, Engine.fmodSystem.State);
    }

    [Fact]
    public void PlaySound_plays_a_cached_2D_file_and_takes_the_instance_calls()
    {
        var path = WavFile("beep.wav", 60);
        var first = Engine.PlaySound(path);
        var second = Engine.PlaySound(path);
        // Two plays of one path share a single cached Sound.
        Assert.Equal(first.Channel.State.Sound, second.Channel.State.Sound);
        Assert.Equal(0f, first.Channel.State.Volume);
        Assert.True(first.IsPlaying());

        first.SetVolume(2f);
        first.SetPitch(0f);
        first.SetPan(-0.5f);
        var state = first.Channel.State;
        Assert.Equal((1f, 0.01f, -0.5f), (state.Volume, state.Pitch, state.Pan));

        first.Stop();
        Assert.False(first.IsPlaying());
        // The 60 ms sound has ended after 100 ms, so the second instance stops too.
        WaitAndUpdate(100);
        Assert.False(second.IsPlaying());
    }

    [Fact]
    public void PlaySound_falls_back_to_a_stream_and_throws_for_a_missing_file()
    {
        // The stand-in decodes samples from PCM only, so a compressed WAVE is refused as a sample.
        var inst = Engine.PlaySound(WavFile("compressed.wav", 60, format: 0x55));
        Assert.True(inst.IsPlaying());

        // A missing file throws a plain Exception whose message is FMOD's error string for that
        // result code; a file that is not a WAVE gives the format error.
        var ex = Assert.Throws<Exception>(() => Engine.PlaySound(Path.Combine(Dir, "missing.wav")));
        Assert.Equal(FMOD.Error.String(RESULT.ERR_FILE_NOTFOUND), ex.Message);
        var notWave = Path.Combine(Dir, "notwave.wav");
        File.WriteAllText(notWave, "not a wave");
        Assert.Equal(FMOD.Error.String(RESULT.ERR_FORMAT), Assert.Throws<Exception>(() => Engine.PlaySound(notWave)).Message);
    }

    [Fact]
    public void Memory_sounds_play_once_loop_or_preloaded()
    {
        var once = Engine.Play2DSoundFromMemory("mem.once", Wav(40));
        var loop = Engine.Play2DSoundFromMemory("mem.loop", Wav(40), loop: true);
        Assert.Equal(MODE.LOOP_NORMAL, loop.Channel.State.Mode);
        // After 120 ms the 40 ms one-shot has ended, while the looping copy keeps playing.
        WaitAndUpdate(120);
        Assert.False(once.IsPlaying());
        Assert.True(loop.IsPlaying());

        var sound = Engine.Load2DSoundFromMemory("mem.pre", Wav(40));
        // Loading again under an existing key returns the first sound and ignores the new 500 ms
        // data.
        Assert.Equal(sound.State, Engine.Load2DSoundFromMemory("mem.pre", Wav(500)).State);
        Assert.True(Engine.PlayPreloaded2D("mem.pre", loop: true).IsPlaying());
        Assert.Throws<KeyNotFoundException>(() => Engine.PlayPreloaded2D("never.loaded"));

        // 100,000 ms is 1.6 MB of audio, and a sound this large is created as a 3D stream.
        var big = Engine.Load3DSoundFromMemory("mem.big", Wav(100_000));
        Assert.True(big.State.Mode.HasFlag(MODE.CREATESTREAM) && big.State.Mode.HasFlag(MODE._3D));
        // The loop is stopped so it does not keep playing into the other tests that share the
        // engine.
        loop.Stop();
    }

    [Fact]
    public void Sources_apply_per_sound_settings_follow_the_source_and_drop_finished_sounds()
    {
        var source = Engine.AddSource("bus", V(1, 0, 0), Zero, V(0, 0, 1));
        var engine = source.AddSound(WavFile("engine.wav", 50), loop: true);
        var horn = source.AddSound(WavFile("horn.wav", 50));
        int finished = 0;
        // The second handler throws. The test checks that the first still counts and that Update
        // does not rethrow the exception.
        horn.OnFinished += () => finished++;
        horn.OnFinished += () => throw new InvalidOperationException("a failing handler is contained");

        source.SetVolume("engine.wav", 0.5f);
        source.SetPitch(Path.Combine(Dir, "ENGINE.WAV"), 2f);
        source.SetPan(Path.Combine(Dir, "engine.wav"), 0.25f);
        source.SetDistance(Path.Combine(Dir, "engine.wav"), 2f, 80f);
        var state = engine.Channel.State;
        Assert.Equal((0f, 2f, 0.25f, 2f, 80f), (state.Volume, state.Pitch, state.Pan, state.MinDistance, state.MaxDistance));
        source.SetVolume(Path.Combine(Dir, "engine.wav"), 0.5f);
        Assert.Equal(0.5f, state.Volume);

        // The source's position and direction reach the channel's position and cone orientation at
        // the next Update.
        source.Position = V(10, 0, 5);
        source.Direction = V(1, 0, 0);
        WaitAndUpdate(100);
        Assert.Equal((10f, 5f, 1f), (state.Position.x, state.Position.z, state.ConeOrientation.x));
        Assert.False(horn.IsPlaying());

        Engine.Update();
        // Over both updates the finished handler ran exactly once for the 50 ms horn.
        Assert.Equal(1, finished);
        Assert.True(engine.IsPlaying());
        engine.Stop();
    }

    [Fact]
    public void Pause_and_resume_all_and_the_3D_sources()
    {
        var music = Engine.Play2DSoundFromMemory("pause.music", Wav(50));
        var source = Engine.AddSource("pause.src", Zero, Zero, Zero);
        var sfx = source.AddSound(WavFile("pause.wav", 50));

        Engine.PauseAll();
        Engine.PauseAll3DSources();
        // PauseAll pauses the 2D sounds through their channel group, while PauseAll3DSources
        // pauses each source's channel.
        Assert.True(sfx.Channel.State.Paused && music.Channel.State.Group.Paused);
        WaitAndUpdate(100);
        // The paused 50 ms sounds are still playing after 100 ms, so paused time does not use up
        // their length.
        Assert.True(music.IsPlaying() && sfx.IsPlaying());

        Engine.ResumeAll();
        Engine.ResumeAll3DSources();
        Assert.False(sfx.Channel.State.Paused || music.Channel.State.Group.Paused);
        WaitAndUpdate(100);
        // Once resumed, both 50 ms sounds end within 100 ms.
        Assert.False(music.IsPlaying() || sfx.IsPlaying());
    }

    [Fact]
    public void A_fresh_engine_refuses_use_before_Init_and_everything_after_Shutdown()
    {
        // A collectible load context loads PELSARA's assembly again, so this copy's static state
        // starts uninitialized and does not affect the shared engine.
        var alc = new AssemblyLoadContext("pelsara-lifecycle", isCollectible: true);
        var type = alc.LoadFromAssemblyPath(typeof(Engine).Assembly.Location).GetType("PELSARA.PELSARA")!;
        object? Call(string name, params object[] args)
        {
            // The method is picked by name and argument count. The TargetInvocationException from
            // reflection is unwrapped, so Assert.Throws sees the engine's own exception type.
            try { return type.GetMethods().First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException!; }
        }

        // Playing before Init throws, while PauseAll3DSources before Init returns without error.
        Assert.Throws<InvalidOperationException>(() => Call("PlaySound", WavFile("life.wav", 50)));
        Call("PauseAll3DSources");
        Call("Init", Zero, Zero, Zero);
        var sound = (FMOD.Sound)Call("Load2DSoundFromMemory", "life.mem", Wav(50))!;
        var inst = Call("PlaySound", WavFile("life.wav", 50))!;
        var channel = (FMOD.Channel)inst.GetType().GetProperty("Channel")!.GetValue(inst)!;

        Call("Shutdown");
        // Shutdown releases the handles of sounds and channels that were created before it.
        Assert.False(sound.hasHandle() || channel.hasHandle());
        // After Shutdown even Init throws ObjectDisposedException, so the engine cannot be started
        // again.
        Assert.Throws<ObjectDisposedException>(() => Call("PlaySound", WavFile("life.wav", 50)));
        Assert.Throws<ObjectDisposedException>(() => Call("Init", Zero, Zero, Zero));
        var setVolume = inst.GetType().GetMethod("SetVolume")!;
        // An instance method called after Shutdown also throws ObjectDisposedException; here it
        // arrives wrapped, because it is invoked directly by reflection.
        Assert.IsType<ObjectDisposedException>(Assert.Throws<TargetInvocationException>(() => setVolume.Invoke(inst, new object[] { 1f })).InnerException);
        // Update and a second Shutdown are tolerated after Shutdown.
        Call("Update");
        Call("Shutdown");
        alc.Unload();
    }
}
