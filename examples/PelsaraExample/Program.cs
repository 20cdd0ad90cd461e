// PELSARA example: writes a short WAVE file, plays it in 2D and 3D, moves the source and the
// listener while calling Update, pauses and resumes, and shuts the engine down.
using FMOD;
using PELSARA;
using Engine = PELSARA.PELSARA;

static VECTOR V(float x, float y, float z) => new VECTOR { x = x, y = y, z = z };

// A 440 Hz tone: 8 kHz, mono, 16-bit PCM.
static byte[] Tone(int ms)
{
    int samples = 8 * ms;
    using var stream = new MemoryStream();
    using var w = new BinaryWriter(stream);
    w.Write("RIFF"u8.ToArray()); w.Write(36 + samples * 2); w.Write("WAVE"u8.ToArray());
    w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((ushort)1); w.Write((ushort)1); w.Write(8000); w.Write(16000); w.Write((ushort)2); w.Write((ushort)16);
    w.Write("data"u8.ToArray()); w.Write(samples * 2);
    for (int i = 0; i < samples; i++)
        w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0)));
    return stream.ToArray();
}

var wavPath = Path.Combine(Path.GetTempPath(), "pelsara_tone.wav");
var wav = Tone(300);
File.WriteAllBytes(wavPath, wav);
Console.WriteLine($"Wrote {wavPath} ({wav.Length} bytes)");

Engine.Init(V(0, 0, 0), V(0, 0, 0), V(0, 0, 1));
Console.WriteLine("Init: listener at origin facing +Z");

var fromFile = Engine.PlaySound(wavPath);
fromFile.SetVolume(0.8f);
Console.WriteLine($"2D from file: IsPlaying={fromFile.IsPlaying()}");

var fromMemory = Engine.Play2DSoundFromMemory("tone", wav, loop: true);
fromMemory.SetVolume(0.5f);
fromMemory.SetPan(-1f);
Console.WriteLine($"2D from memory (loop, panned left): IsPlaying={fromMemory.IsPlaying()}");

var bus = Engine.AddSource("bus", V(-20, 0, 10), V(10, 0, 0), V(1, 0, 0));
var engineSound = bus.AddSound(wavPath, loop: true);
bus.SetVolume(wavPath, 1f);
bus.SetDistance(wavPath, 1f, 100f);
var hornPath = Path.Combine(Path.GetTempPath(), "pelsara_horn.wav");
File.WriteAllBytes(hornPath, Tone(150));
var horn = bus.AddSound(hornPath);
horn.OnFinished += () => Console.WriteLine("  OnFinished: the horn ended and was dropped from the source");
Console.WriteLine($"3D source 'bus' with a looping sound: IsPlaying={engineSound.IsPlaying()}");

for (int step = 1; step <= 5; step++)
{
    bus.Position = V(-20 + step * 8, 0, 10);
    Engine.UpdatePosition(V(0, 0, step));
    Engine.Update();
    Console.WriteLine($"Update {step}: bus at x={bus.Position.x}, listener at z={step}; file={fromFile.IsPlaying()}, memory={fromMemory.IsPlaying()}, engine={engineSound.IsPlaying()}");
    Thread.Sleep(100);
}

Engine.PauseAll();
Engine.PauseAll3DSources();
Thread.Sleep(400);
Engine.Update();
Console.WriteLine($"Paused for 0.4 s: memory={fromMemory.IsPlaying()}, engine={engineSound.IsPlaying()} (paused sounds keep their place)");

Engine.ResumeAll();
Engine.ResumeAll3DSources();
Engine.Update();
Console.WriteLine($"Resumed: memory={fromMemory.IsPlaying()}, engine={engineSound.IsPlaying()}");

Engine.Shutdown();
Console.WriteLine($"Shutdown: memory={fromMemory.IsPlaying()}, engine={engineSound.IsPlaying()}");
try
{
    Engine.PlaySound(wavPath);
}
catch (ObjectDisposedException)
{
    Console.WriteLine("PlaySound after Shutdown throws ObjectDisposedException: the engine is final");
}
