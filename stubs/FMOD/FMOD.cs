// Stand-in for FMOD's C# API (audio engine and output device), which no package registry serves.
// It holds only the members PELSARA calls and keeps their real state (handles, channels, paused,
// volume, pitch, pan, 3D attributes, release) without producing any sound. Time passes for a channel
// between update() calls while neither it nor its group is paused; a channel that is not looping
// ends once its sound's length (read from the WAVE header) has passed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FMOD
{
    /// <summary>
    /// Every object is a state record in a locked table keyed by counting handles, so a struct
    /// whose record has been removed returns ERR_INVALID_HANDLE. A System is configured before
    /// init, then opens WAVE bytes as sounds, plays them on channels under its master group, and
    /// advances their positions on update. Stopping a channel, releasing a sound, close and release
    /// all remove channel records. RESULT holds far fewer codes than FMOD's own enum, and the codes
    /// after OK do not keep FMOD's numbers.
    /// </summary>
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_FORMAT,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_INITIALIZED,
        ERR_UNINITIALIZED
    }

    [Flags]
    public enum MODE : uint
    {
        DEFAULT = 0,
        /// <summary>
        /// Only LOOP_OFF and LOOP_NORMAL keep FMOD's bit values. From _2D onward the bits differ
        /// from FMOD's, where _2D is 0x8 and _3D is 0x10, and LOOP_BIDI and most other modes are
        /// absent.
        /// </summary>
        LOOP_OFF = 1 << 0,
        LOOP_NORMAL = 1 << 1,
        _2D = 1 << 2,
        _3D = 1 << 3,
        CREATESTREAM = 1 << 4,
        CREATESAMPLE = 1 << 5,
        OPENMEMORY = 1 << 6,
        ACCURATETIME = 1 << 7,
        IGNORETAGS = 1 << 8
    }

    [Flags]
    public enum INITFLAGS : uint
    {
        NORMAL = 0,
        _3D_RIGHTHANDED = 1 << 0,
        VOL0_BECOMES_VIRTUAL = 1 << 1
    }

    public enum SPEAKERMODE
    {
        DEFAULT,
        MONO,
        STEREO
    }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CREATESOUNDEXINFO
    {
        public int cbsize;
        public uint length;
    }

    public static class Error
    {
        public static string String(RESULT result) => result switch
        {
            RESULT.OK => "No errors.",
            RESULT.ERR_FILE_NOTFOUND => "File not found.",
            RESULT.ERR_FORMAT => "Unsupported file or audio format.",
            RESULT.ERR_INVALID_HANDLE => "An invalid object handle was used.",
            RESULT.ERR_INVALID_PARAM => "An invalid parameter was passed to this function.",
            RESULT.ERR_INITIALIZED => "Cannot call this command after System::init.",
            RESULT.ERR_UNINITIALIZED => "This command failed because System::init was not called.",
            _ => "Unknown error."
        };
    }

    public static class Factory
    {
        public static RESULT System_Create(out System system)
        {
            system = new System(Handles.Add(new SystemState()));
            return RESULT.OK;
        }
    }

    /// <summary>Live objects by handle; a released object's handle is gone.</summary>
    internal static class Handles
    {
        private static readonly Dictionary<IntPtr, object> live = new Dictionary<IntPtr, object>();
        private static long next;

        internal static IntPtr Add(object state)
        {
            lock (live)
            {
                var handle = new IntPtr(++next);
                live[handle] = state;
                return handle;
            }
        }

        internal static T Get<T>(IntPtr handle) where T : class
        {
            lock (live) return live.TryGetValue(handle, out var o) ? o as T : null;
        }

        internal static void Remove(IntPtr handle)
        {
            lock (live) live.Remove(handle);
        }
    }

    internal sealed class SystemState
    {
        public bool Initialized;
        public int SampleRate = 48000;
        public SPEAKERMODE SpeakerMode = SPEAKERMODE.STEREO;
        public uint DspBufferLength = 1024;
        public int DspBufferCount = 4;
        public int MaxChannels;
        public INITFLAGS Flags;
        public float DopplerScale = 1f, DistanceFactor = 1f, RolloffScale = 1f;
        public VECTOR ListenerPos, ListenerVel, ListenerForward, ListenerUp;
        public IntPtr Master;
        public readonly List<IntPtr> Sounds = new List<IntPtr>();
        public readonly List<IntPtr> Channels = new List<IntPtr>();
        public readonly Stopwatch Clock = Stopwatch.StartNew();
    }

    internal sealed class SoundState
    {
        public IntPtr System;
        public MODE Mode;
        public double LengthMs;
    }

    internal sealed class ChannelGroupState
    {
        public bool Paused;
    }

    internal sealed class ChannelState
    {
        public IntPtr System;
        public IntPtr Sound;
        public ChannelGroupState Group;
        public MODE Mode;
        public bool Paused;
        public float Volume = 1f, Pitch = 1f, Pan;
        public bool VolumeRamp = true;
        public VECTOR Position, Velocity, ConeOrientation;
        public float ConeInsideAngle = 360f, ConeOutsideAngle = 360f, ConeOutsideVolume = 1f;
        public float MinDistance = 1f, MaxDistance = 10000f;
        public double PositionMs;
        /// <summary>Clock time up to which this channel's play time is counted.</summary>
        public double CountedUntilMs;
    }

    public struct System
    {
        internal IntPtr handle;
        internal System(IntPtr h) { handle = h; }

        internal SystemState State => Handles.Get<SystemState>(handle);

        public RESULT setSoftwareFormat(int samplerate, SPEAKERMODE speakermode, int numrawspeakers)
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (s.Initialized) return RESULT.ERR_INITIALIZED;
            if (samplerate <= 0 || numrawspeakers < 0) return RESULT.ERR_INVALID_PARAM;
            s.SampleRate = samplerate;
            s.SpeakerMode = speakermode;
            return RESULT.OK;
        }

        public RESULT setDSPBufferSize(uint bufferlength, int numbuffers)
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (s.Initialized) return RESULT.ERR_INITIALIZED;
            if (bufferlength == 0 || numbuffers < 2) return RESULT.ERR_INVALID_PARAM;
            s.DspBufferLength = bufferlength;
            s.DspBufferCount = numbuffers;
            return RESULT.OK;
        }

        public RESULT init(int maxchannels, INITFLAGS flags, IntPtr extradriverdata)
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (s.Initialized) return RESULT.ERR_INITIALIZED;
            if (maxchannels <= 0) return RESULT.ERR_INVALID_PARAM;
            s.MaxChannels = maxchannels;
            s.Flags = flags;
            s.Master = Handles.Add(new ChannelGroupState());
            s.Initialized = true;
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = default;
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (!s.Initialized) return RESULT.ERR_UNINITIALIZED;
            channelgroup = new ChannelGroup(s.Master);
            return RESULT.OK;
        }

        public RESULT set3DSettings(float dopplerscale, float distancefactor, float rolloffscale)
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (dopplerscale < 0 || distancefactor <= 0 || rolloffscale < 0) return RESULT.ERR_INVALID_PARAM;
            s.DopplerScale = dopplerscale;
            s.DistanceFactor = distancefactor;
            s.RolloffScale = rolloffscale;
            return RESULT.OK;
        }

        public RESULT set3DListenerAttributes(int listener, ref VECTOR pos, ref VECTOR vel, ref VECTOR forward, ref VECTOR up)
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (listener != 0) return RESULT.ERR_INVALID_PARAM;
            s.ListenerPos = pos;
            s.ListenerVel = vel;
            s.ListenerForward = forward;
            s.ListenerUp = up;
            return RESULT.OK;
        }

        /// <summary>
        /// Only RIFF/WAVE bytes open here. Ogg, MP3 and the other formats that FMOD decodes give
        /// ERR_FORMAT in this stub.
        /// </summary>
        public RESULT createSound(string name, MODE mode, out Sound sound) => Open(ReadFile(name, out var r), r, mode, false, out sound);

        public RESULT createStream(string name, MODE mode, out Sound sound) => Open(ReadFile(name, out var r), r, mode, true, out sound);

        /// <summary>
        /// The byte-array overloads read the bytes as audio whether or not OPENMEMORY is set, while
        /// FMOD without that flag takes the buffer as a file name.
        /// </summary>
        public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound) => Open(Slice(data, exinfo, out var r), r, mode, false, out sound);

        public RESULT createStream(byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound) => Open(Slice(data, exinfo, out var r), r, mode, true, out sound);

        private static byte[] ReadFile(string name, out RESULT result)
        {
            result = File.Exists(name) ? RESULT.OK : RESULT.ERR_FILE_NOTFOUND;
            return result == RESULT.OK ? File.ReadAllBytes(name) : null;
        }

        private static byte[] Slice(byte[] data, CREATESOUNDEXINFO exinfo, out RESULT result)
        {
            result = data == null || exinfo.cbsize != Marshal.SizeOf<CREATESOUNDEXINFO>() || exinfo.length == 0 || exinfo.length > data.Length
                ? RESULT.ERR_INVALID_PARAM
                : RESULT.OK;
            return result == RESULT.OK ? data.AsSpan(0, (int)exinfo.length).ToArray() : null;
        }

        private RESULT Open(byte[] bytes, RESULT readResult, MODE mode, bool stream, out Sound sound)
        {
            sound = default;
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (!s.Initialized) return RESULT.ERR_UNINITIALIZED;
            if (readResult != RESULT.OK) return readResult;

            // A sample is decoded whole at load time, which this stand-in can do for PCM data only;
            // a stream is read as it plays, so any WAVE format opens as a stream.
            if (!Wave.TryRead(bytes, out int format, out double lengthMs) || (!stream && format != 1 && format != 3))
                return RESULT.ERR_FORMAT;

            var h = Handles.Add(new SoundState { System = handle, Mode = mode, LengthMs = lengthMs });
            s.Sounds.Add(h);
            sound = new Sound(h);
            return RESULT.OK;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (!s.Initialized) return RESULT.ERR_UNINITIALIZED;
            var snd = sound.State;
            if (snd == null || snd.System != handle) return RESULT.ERR_INVALID_HANDLE;

            var group = Handles.Get<ChannelGroupState>(channelgroup.handle) ?? Handles.Get<ChannelGroupState>(s.Master);
            var state = new ChannelState
            {
                System = handle,
                Sound = sound.handle,
                Group = group,
                Paused = paused,
                CountedUntilMs = s.Clock.Elapsed.TotalMilliseconds,
                Mode = (snd.Mode & MODE.LOOP_NORMAL) != 0 ? MODE.LOOP_NORMAL : MODE.LOOP_OFF
            };
            var ch = Handles.Add(state);
            s.Channels.Add(ch);
            channel = new Channel(ch);
            return RESULT.OK;
        }

        public RESULT update()
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            if (!s.Initialized) return RESULT.ERR_UNINITIALIZED;

            double now = s.Clock.Elapsed.TotalMilliseconds;
            foreach (var ch in s.Channels.ToArray())
            {
                var c = Handles.Get<ChannelState>(ch);
                if (c == null) continue;
                double elapsed = now - c.CountedUntilMs;
                c.CountedUntilMs = now;
                if (c.Paused || c.Group.Paused) continue;

                c.PositionMs += elapsed * c.Pitch;
                var snd = Handles.Get<SoundState>(c.Sound);
                if (c.Mode.HasFlag(MODE.LOOP_NORMAL) && snd != null && snd.LengthMs > 0)
                    c.PositionMs %= snd.LengthMs;
                else if (snd == null || c.PositionMs >= snd.LengthMs)
                    new Channel(ch).stop();
            }
            return RESULT.OK;
        }

        public RESULT close()
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            foreach (var ch in s.Channels.ToArray()) new Channel(ch).stop();
            Handles.Remove(s.Master);
            s.Initialized = false;
            return RESULT.OK;
        }

        public RESULT release()
        {
            var s = State;
            if (s == null) return RESULT.ERR_INVALID_HANDLE;
            close();
            foreach (var snd in s.Sounds.ToArray()) new Sound(snd).release();
            Handles.Remove(handle);
            return RESULT.OK;
        }
    }

    public struct Sound
    {
        internal IntPtr handle;
        internal Sound(IntPtr h) { handle = h; }

        internal SoundState State => Handles.Get<SoundState>(handle);

        public bool hasHandle() => State != null;

        /// <summary>Ends the sound's handle and stops the channels that play it.</summary>
        public RESULT release()
        {
            var snd = State;
            if (snd == null) return RESULT.ERR_INVALID_HANDLE;
            var sys = Handles.Get<SystemState>(snd.System);
            if (sys != null)
            {
                foreach (var ch in sys.Channels.ToArray())
                    if (Handles.Get<ChannelState>(ch)?.Sound == handle) new Channel(ch).stop();
                sys.Sounds.Remove(handle);
            }
            Handles.Remove(handle);
            return RESULT.OK;
        }
    }

    public struct ChannelGroup
    {
        internal IntPtr handle;
        internal ChannelGroup(IntPtr h) { handle = h; }

        internal ChannelGroupState State => Handles.Get<ChannelGroupState>(handle);

        public RESULT setPaused(bool paused)
        {
            var g = State;
            if (g == null) return RESULT.ERR_INVALID_HANDLE;
            g.Paused = paused;
            return RESULT.OK;
        }
    }

    /// <summary>A playing voice; its handle ends when it is stopped or has played to its end.</summary>
    public struct Channel
    {
        internal IntPtr handle;
        internal Channel(IntPtr h) { handle = h; }

        internal ChannelState State => Handles.Get<ChannelState>(handle);

        public bool hasHandle() => State != null;

        private RESULT With(Action<ChannelState> apply)
        {
            var c = State;
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            apply(c);
            return RESULT.OK;
        }

        public RESULT stop()
        {
            var c = State;
            if (c == null) return RESULT.ERR_INVALID_HANDLE;
            Handles.Get<SystemState>(c.System)?.Channels.Remove(handle);
            Handles.Remove(handle);
            return RESULT.OK;
        }

        public RESULT isPlaying(out bool isplaying)
        {
            isplaying = State != null;
            return isplaying ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPaused(bool paused) => With(c => c.Paused = paused);

        public RESULT setVolume(float volume) => With(c => c.Volume = volume);

        public RESULT setVolumeRamp(bool ramp) => With(c => c.VolumeRamp = ramp);

        public RESULT setPitch(float pitch) => pitch < 0 ? RESULT.ERR_INVALID_PARAM : With(c => c.Pitch = pitch);

        public RESULT setPan(float pan) => With(c => c.Pan = Math.Clamp(pan, -1f, 1f));

        /// <summary>
        /// Only the two loop flags are kept and every other bit is dropped, whereas FMOD also
        /// applies per-channel 2D/3D and other mode flags given here.
        /// </summary>
        public RESULT setMode(MODE mode) => With(c => c.Mode = mode & (MODE.LOOP_OFF | MODE.LOOP_NORMAL));

        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            var p = pos;
            var v = vel;
            return With(c => { c.Position = p; c.Velocity = v; });
        }

        public RESULT set3DConeOrientation(ref VECTOR orientation)
        {
            var o = orientation;
            return With(c => c.ConeOrientation = o);
        }

        public RESULT set3DConeSettings(float insideconeangle, float outsideconeangle, float outsidevolume)
        {
            if (insideconeangle > outsideconeangle) return RESULT.ERR_INVALID_PARAM;
            return With(c => { c.ConeInsideAngle = insideconeangle; c.ConeOutsideAngle = outsideconeangle; c.ConeOutsideVolume = outsidevolume; });
        }

        public RESULT set3DMinMaxDistance(float mindistance, float maxdistance)
        {
            if (mindistance < 0 || maxdistance < mindistance) return RESULT.ERR_INVALID_PARAM;
            return With(c => { c.MinDistance = mindistance; c.MaxDistance = maxdistance; });
        }
    }

    /// <summary>Reads the format code and play length of a RIFF/WAVE file.</summary>
    internal static class Wave
    {
        internal static bool TryRead(byte[] b, out int format, out double lengthMs)
        {
            format = 0;
            lengthMs = 0;
            if (b == null || b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                return false;

            int byteRate = 0;
            for (int pos = 12; pos + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (size < 0) return false;
                if (id == "fmt " && size >= 16 && pos + 24 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, pos + 8);
                    byteRate = BitConverter.ToInt32(b, pos + 16);
                }
                else if (id == "data")
                {
                    if (byteRate <= 0) return false;
                    lengthMs = Math.Min(size, b.Length - pos - 8) * 1000.0 / byteRate;
                    return true;
                }
                pos += 8 + size + (size & 1);
            }
            return false;
        }
    }
}
