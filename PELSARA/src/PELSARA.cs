/*
 * Wraps one FMOD system in a static facade. It creates the system, keeps a single listener, caches
 * loaded sounds by case-insensitive key and returns channel wrappers. All state sits behind one
 * global lock: public methods take it and check the lifecycle flags, and SoundInstance and
 * SoundSource send their FMOD calls through WithFmodLock, so nothing reaches FMOD before Init or
 * after Shutdown. Init must run first, and Update is called repeatedly to refresh each registered
 * SoundSource and then run the FMOD system update. Shutdown stops sources, releases sounds, unpins
 * memory buffers and releases the system; after that the class stays disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PELSARA
{
    /// <summary>
    /// Engine principal do PELSARA (FMOD Wrapper).
    /// 
    /// Responsabilidades:
    /// - Inicializar e finalizar o FMOD de forma segura
    /// - Gerenciar Listener e canal master
    /// - Carregar (stream/sample) sons 2D e 3D (arquivo ou memória)
    /// - Ciclo de vida: Update / Shutdown thread-safe
    /// 
    /// Observação importante sobre memória:
    /// - No modo OPENMEMORY o FMOD consome bytes em voo enquanto o Sound estiver aberto.
    /// - Portanto, o buffer DEVE permanecer alocado (pinned) até o Sound ser liberado (release).
    /// </summary>
    public static class PELSARA
    {
        /// <summary>
        /// Internal so SoundSource can play sounds directly. It is meaningful only between a
        /// successful Init and Shutdown; the field is not cleared afterwards, so the lifecycle
        /// flags, not this handle, decide whether FMOD may be used.
        /// </summary>
        internal static FMOD.System fmodSystem;
        /// <summary>
        /// Every channel played here is routed into this group, 2D and 3D alike, so PauseAll and
        /// ResumeAll reach all of them at once.
        /// </summary>
        internal static FMOD.ChannelGroup masterGroup;

        /// <summary>
        /// The listener's state is kept here because FMOD takes position, velocity, forward and up
        /// in one call. Each Update* method changes one part and resends all four.
        /// </summary>
        private static FMOD.VECTOR listenerPos;
        private static FMOD.VECTOR listenerVel;
        private static FMOD.VECTOR listenerForward;
        /// <summary>
        /// Never changed. UpdateListenerLocked copies it into a local because a readonly static
        /// field cannot be passed by ref.
        /// </summary>
        private static readonly FMOD.VECTOR listenerUp = new FMOD.VECTOR { x = 0f, y = 1f, z = 0f };

        // Lock para acesso seguro ao FMOD e às coleções internas
        private static readonly object _lock = new object();

        // Flags de ciclo de vida
        private static bool _initialized = false;
        /// <summary>
        /// One-way: once Shutdown runs, even if Init never succeeded, every guarded call throws
        /// ObjectDisposedException and Init cannot create a new system.
        /// </summary>
        private static bool _disposed = false;

        // Heurística: >= 1.5MB tende a virar stream, para reduzir pressão na memória.
        // Mantemos a decisão determinística no Load*FromMemory.

        // Cache de sons por nome de arquivo (path) ou chave custom
        private static readonly Dictionary<string, FMOD.Sound> loaded3DSounds =
            new Dictionary<string, FMOD.Sound>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// File paths and memory keys share this cache. A memory key that equals a loaded path
        /// returns that file's sound, and an entry whose handle reports none is loaded again.
        /// </summary>
        private static readonly Dictionary<string, FMOD.Sound> loaded2DSounds =
            new Dictionary<string, FMOD.Sound>(StringComparer.OrdinalIgnoreCase);

        // Buffers fixados na memória (pinned), um por key, durando o Sound vivo.
        private sealed class MemorySoundBuffer
        {
            /// <summary>
            /// Holding the array keeps it reachable as well as pinned, so FMOD can read a fixed
            /// address for as long as the entry exists.
            /// </summary>
            public readonly byte[] Data;
            public readonly int Length;
            public readonly GCHandle Handle;
            public bool Released;

            /// <summary>
            /// Pins at construction, so the array is fixed before createSound ever sees it. A null
            /// array throws here, before any FMOD call.
            /// </summary>
            public MemorySoundBuffer(byte[] data)
            {
                if (data == null) throw new ArgumentNullException(nameof(data));
                Data = data;
                Length = data.Length;
                Handle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            }

            /// <summary>
            /// Safe to call more than once: the flag makes later calls no-ops. Freeing the handle
            /// lets the GC move or collect the array again, so this must come only after the Sound
            /// that reads it has been released.
            /// </summary>
            public void Release()
            {
                if (Released) return;
                Released = true;

                try
                {
                    if (Handle.IsAllocated)
                        Handle.Free();
                }
                catch { }
            }
        }

        /// <summary>
        /// 2D and 3D buffers are kept in separate maps, so one key can hold a 2D and a 3D copy at
        /// the same time without one unpinning the other.
        /// </summary>
        private static readonly Dictionary<string, MemorySoundBuffer> _memoryBuffers2D =
            new Dictionary<string, MemorySoundBuffer>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, MemorySoundBuffer> _memoryBuffers3D =
            new Dictionary<string, MemorySoundBuffer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the name passed to AddSource. Adding a second source under the same name
        /// replaces the entry, and the older source is no longer updated, paused, resumed or
        /// stopped by this class.
        /// </summary>
        private static readonly Dictionary<string, SoundSource> sources =
            new Dictionary<string, SoundSource>(StringComparer.OrdinalIgnoreCase);

        // -------------------------
        // Helpers de segurança
        // -------------------------
        private static void ThrowIfDisposed() =>
            ObjectDisposedException.ThrowIf(_disposed, nameof(PELSARA));

        /// <summary>
        /// The disposed check runs first, so after Shutdown callers get ObjectDisposedException
        /// rather than the "not initialized" InvalidOperationException.
        /// </summary>
        private static void EnsureInitialized()
        {
            ThrowIfDisposed();
            if (!_initialized)
                throw new InvalidOperationException("PELSARA não foi inicializado.");
        }

        /// <summary>
        /// Turns any non-OK result into an Exception carrying FMOD's error text. Calls whose result
        /// is simply discarded bypass this and fail silently.
        /// </summary>
        internal static void Check(FMOD.RESULT res)
        {
            if (res != FMOD.RESULT.OK)
                throw new Exception(FMOD.Error.String(res));
        }

        /// <summary>
        /// Executa uma ação garantindo lock + ciclo de vida inicializado.
        /// Útil para SoundInstance/SoundSource evitarem chamadas após shutdown.
        /// </summary>
        internal static void WithFmodLock(Action action)
        {
            // C# lock is reentrant on the same thread, so nested WithFmodLock calls, as in
            // SoundSource.AddSound, do not block. An exception from the lifecycle check or from
            // the action leaves the lock and reaches the caller.
            lock (_lock)
            {
                EnsureInitialized();
                action();
            }
        }

        /// <summary>
        /// Scales the vector to unit length. For example, (3, 0, 4) has length 5 and becomes (0.6,
        /// 0, 0.8).
        /// </summary>
        private static FMOD.VECTOR NormalizeSafe(FMOD.VECTOR v)
        {
            var len = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // A zero or near-zero vector would divide by roughly zero and yield infinities or NaN,
            // so it falls back to (0, 0, 1) instead.
            if (len <= 0.000001f)
                return new FMOD.VECTOR { x = 0f, y = 0f, z = 1f };

            return new FMOD.VECTOR
            {
                x = v.x / len,
                y = v.y / len,
                z = v.z / len
            };
        }

        /// <summary>
        /// Inicializa o FMOD de forma thread-safe.
        /// Se já inicializado, apenas atualiza o Listener.
        /// </summary>
        public static void Init(FMOD.VECTOR position, FMOD.VECTOR velocity, FMOD.VECTOR forward)
        {
            // Init doubles as a listener reset. A second call skips all system setup and only
            // replaces position, velocity and forward.
            lock (_lock)
            {
                ThrowIfDisposed();

                if (_initialized)
                {
                    listenerPos = position;
                    listenerVel = velocity;
                    listenerForward = NormalizeSafe(forward);
                    UpdateListenerLocked();
                    return;
                }

                // A failure here throws before the try block, so there is no system to release
                // yet.
                Check(FMOD.Factory.System_Create(out fmodSystem));

                // A failed setup call releases the new system again, so a retried Init does not
                // leave one more system behind.
                try
                {
                    // Ajustes úteis: taxa e buffers
                    Check(fmodSystem.setSoftwareFormat(48000, FMOD.SPEAKERMODE.STEREO, 0));
                    // 1024 samples per buffer with 4 buffers. At the 48000 Hz set above, one
                    // buffer is about 21 ms of audio.
                    Check(fmodSystem.setDSPBufferSize(1024, 4));

                    // Inicializa com capacidade de canais
                    Check(fmodSystem.init(
                        128,
                        FMOD.INITFLAGS._3D_RIGHTHANDED | FMOD.INITFLAGS.VOL0_BECOMES_VIRTUAL,
                        IntPtr.Zero
                    ));

                    // The master group can only be fetched after init succeeds, which is why this
                    // comes after the init call.
                    Check(fmodSystem.getMasterChannelGroup(out masterGroup));

                    // 3D settings mínimas
                    Check(fmodSystem.set3DSettings(1.0f, 1.0f, 1.0f));

                    // The listener is set inside the try, so a failure here also releases the new
                    // system.
                    listenerPos = position;
                    listenerVel = velocity;
                    listenerForward = NormalizeSafe(forward);
                    UpdateListenerLocked();
                }
                catch
                {
                    // _initialized stays false after this, so a later Init starts over with a
                    // fresh System_Create.
                    fmodSystem.release();
                    throw;
                }

                // Set only after every setup step has succeeded; until then, every guarded method
                // rejects calls.
                _initialized = true;
            }
        }

        /// <summary>
        /// Atualiza o Listener.
        /// </summary>
        private static void UpdateListenerLocked()
        {
            // Up fixo (0,1,0); apenas Forward é ajustado.
            var up = listenerUp;

            // Listener index 0 is the only listener this class uses. Callers must already hold
            // _lock, because the listener fields are read by ref here.
            Check(fmodSystem.set3DListenerAttributes(
                0,
                ref listenerPos,
                ref listenerVel,
                ref listenerForward,
                ref up
            ));
        }


        /// <summary>
        /// Only the position changes; the last velocity and forward are resent unchanged.
        /// </summary>
        public static void UpdatePosition(FMOD.VECTOR newPosition)
        {
            lock (_lock)
            {
                EnsureInitialized();
                listenerPos = newPosition;
                UpdateListenerLocked();
            }
        }

        /// <summary>
        /// FMOD uses listener velocity for the Doppler effect. This velocity is not scaled here, so
        /// it must already be in the same units per second as the positions.
        /// </summary>
        public static void UpdateSpeed(FMOD.VECTOR newSpeed)
        {
            lock (_lock)
            {
                EnsureInitialized();
                listenerVel = newSpeed;
                UpdateListenerLocked();
            }
        }

        /// <summary>
        /// Normalized before storing, so a zero vector turns the listener to face (0, 0, 1).
        /// </summary>
        public static void UpdateDirection(FMOD.VECTOR newDirection)
        {
            lock (_lock)
            {
                EnsureInitialized();
                listenerForward = NormalizeSafe(newDirection);
                UpdateListenerLocked();
            }
        }

        /// <summary>
        /// The direction is stored as given, not normalized, and is later used as the cone
        /// orientation of every channel on this source.
        /// </summary>
        public static SoundSource AddSource(string name, FMOD.VECTOR position, FMOD.VECTOR velocity, FMOD.VECTOR direction)
        {
            lock (_lock)
            {
                EnsureInitialized();

                var src = new SoundSource(position, velocity, direction);
                sources[name] = src;
                return src;
            }
        }

        // -------------------------
        // Play 2D (arquivo ou memória)
        // -------------------------
        public static SoundInstance PlaySound(string filename)
        {
            // Plays through the shared 2D cache, so repeated calls with one path load the file
            // only once. This path sets no loop mode of its own.
            lock (_lock)
            {
                EnsureInitialized();

                var sound = Load2DSound(filename);

                // Starting paused lets the volume be set before any audio is mixed.
                Check(fmodSystem.playSound(sound, masterGroup, true, out FMOD.Channel channel));

                // The channel starts at volume 0, so it stays silent until the caller calls
                // SetVolume on the returned instance. Under VOL0_BECOMES_VIRTUAL, FMOD may make it
                // virtual until then.
                channel.setVolume(0f);
                channel.setPaused(false);

                return new SoundInstance(channel);
            }
        }

        /// <summary>
        /// If the key is already cached with a valid handle, data is ignored and the cached sound
        /// plays.
        /// </summary>
        public static SoundInstance Play2DSoundFromMemory(string key, byte[] data, bool loop = false)
        {
            lock (_lock)
            {
                EnsureInitialized();

                var sound = Load2DSoundFromMemory(key, data);
                return Play2DSoundInternal(sound, loop);
            }
        }

        public static SoundInstance PlayPreloaded2D(string key, bool loop = false)
        {
            lock (_lock)
            {
                EnsureInitialized();

                // An entry whose handle is gone counts as not loaded, the same as a missing key.
                if (!loaded2DSounds.TryGetValue(key, out var sound) || !sound.hasHandle())
                    throw new KeyNotFoundException("Som não pré-carregado: " + key);

                return Play2DSoundInternal(sound, loop);
            }
        }

        /// <summary>
        /// Takes no lock itself; it is only called from public methods that already hold _lock and
        /// have checked initialization.
        /// </summary>
        private static SoundInstance Play2DSoundInternal(FMOD.Sound sound, bool loop)
        {
            Check(fmodSystem.playSound(sound, masterGroup, true, out FMOD.Channel channel));

            // The loop mode is set per channel, so one cached sound can play looped on one channel
            // and once on another.
            Check(channel.setMode(loop ? FMOD.MODE.LOOP_NORMAL : FMOD.MODE.LOOP_OFF));

            channel.setVolume(0f);
            channel.setPaused(false);

            return new SoundInstance(channel);
        }

        // -------------------------
        // Load (arquivo)
        // -------------------------
        internal static FMOD.Sound Load3DSound(string filename)
        {
            lock (_lock)
            {
                EnsureInitialized();

                // A sample (fully decoded in memory) is tried first. Any non-OK result from
                // createSound falls back to streaming; if the stream also fails, Check throws and
                // nothing is cached.
                if (!loaded3DSounds.TryGetValue(filename, out var sound) || !sound.hasHandle())
                {
                    var modeSample = FMOD.MODE._3D | FMOD.MODE.CREATESAMPLE | FMOD.MODE.ACCURATETIME | FMOD.MODE.IGNORETAGS;
                    var res = fmodSystem.createSound(filename, modeSample, out sound);

                    if (res != FMOD.RESULT.OK)
                    {
                        var modeStream = FMOD.MODE._3D | FMOD.MODE.CREATESTREAM | FMOD.MODE.ACCURATETIME | FMOD.MODE.IGNORETAGS;
                        Check(fmodSystem.createStream(filename, modeStream, out sound));
                    }

                    // Cached under the path exactly as given, but compared case-insensitively, so
                    // "A.wav" and "a.wav" share one Sound.
                    loaded3DSounds[filename] = sound;
                }

                return sound;
            }
        }

        /// <summary>
        /// Same sample-then-stream flow as Load3DSound, but it creates 2D sounds in the separate 2D
        /// cache.
        /// </summary>
        internal static FMOD.Sound Load2DSound(string filename)
        {
            lock (_lock)
            {
                EnsureInitialized();

                if (!loaded2DSounds.TryGetValue(filename, out var sound) || !sound.hasHandle())
                {
                    var modeSample = FMOD.MODE._2D | FMOD.MODE.CREATESAMPLE | FMOD.MODE.ACCURATETIME | FMOD.MODE.IGNORETAGS;
                    var res = fmodSystem.createSound(filename, modeSample, out sound);

                    if (res != FMOD.RESULT.OK)
                    {
                        var modeStream = FMOD.MODE._2D | FMOD.MODE.CREATESTREAM | FMOD.MODE.ACCURATETIME | FMOD.MODE.IGNORETAGS;
                        Check(fmodSystem.createStream(filename, modeStream, out sound));
                    }

                    loaded2DSounds[filename] = sound;
                }

                return sound;
            }
        }

        // -------------------------
        // Load 2D/3D (memória)
        // -------------------------
        private static void ReplacePinnedBuffer(Dictionary<string, MemorySoundBuffer> map, string key, byte[] data)
        {
            // Unpins any earlier buffer for this key. This is reached only when there is no cached
            // Sound with a valid handle, for example when a prior createSound failed and left its
            // buffer pinned.
            if (map.TryGetValue(key, out var old))
            {
                try { old?.Release(); } catch { }
                map.Remove(key);
            }

            // The new array is pinned before createSound runs, so FMOD's OPENMEMORY read sees a
            // fixed address.
            map[key] = new MemorySoundBuffer(data);
        }

        public static FMOD.Sound Load2DSoundFromMemory(string key, byte[] data)
        {
            lock (_lock)
            {
                EnsureInitialized();

                // A cache hit returns before data is touched, so a different or even null array is
                // accepted then. On a miss, null data throws ArgumentNullException from
                // MemorySoundBuffer.
                if (loaded2DSounds.TryGetValue(key, out var cached) && cached.hasHandle())
                    return cached;

                // Mantém o buffer vivo (pinned) enquanto o Sound estiver aberto.
                ReplacePinnedBuffer(_memoryBuffers2D, key, data);

                // With OPENMEMORY, FMOD takes the buffer size from length, and cbsize must hold
                // the struct's own size for FMOD to accept it.
                var exInfo = new FMOD.CREATESOUNDEXINFO
                {
                    cbsize = Marshal.SizeOf<FMOD.CREATESOUNDEXINFO>(),
                    length = (uint)data.Length
                };

                FMOD.Sound sound;
                var mode = FMOD.MODE._2D | FMOD.MODE.OPENMEMORY | FMOD.MODE.IGNORETAGS;

                // The threshold is in bytes: 2,000,000 bytes becomes a stream and 1,000,000 bytes
                // becomes a sample. Exactly 1,500,000 already streams.
                if (data.Length >= 1500000)
                {
                    var modeStream = mode | FMOD.MODE.CREATESTREAM;
                    Check(fmodSystem.createStream(data, modeStream, ref exInfo, out sound));
                }
                else
                {
                    var modeSample = mode | FMOD.MODE.CREATESAMPLE;
                    Check(fmodSystem.createSound(data, modeSample, ref exInfo, out sound));
                }

                // If Check threw above, this line is skipped and the key stays uncached, but the
                // pinned buffer remains in the map until the next load of this key or Shutdown.
                loaded2DSounds[key] = sound;
                return sound;
            }
        }

        /// <summary>
        /// 3D counterpart of Load2DSoundFromMemory, with the same cache-hit, pinning and
        /// size-threshold rules applied to the 3D cache and buffer map.
        /// </summary>
        public static FMOD.Sound Load3DSoundFromMemory(string key, byte[] data)
        {
            lock (_lock)
            {
                EnsureInitialized();

                if (loaded3DSounds.TryGetValue(key, out var cached) && cached.hasHandle())
                    return cached;

                // Mantém o buffer vivo (pinned) enquanto o Sound estiver aberto.
                ReplacePinnedBuffer(_memoryBuffers3D, key, data);

                var exInfo = new FMOD.CREATESOUNDEXINFO
                {
                    cbsize = Marshal.SizeOf<FMOD.CREATESOUNDEXINFO>(),
                    length = (uint)data.Length
                };

                FMOD.Sound sound;
                var mode = FMOD.MODE._3D | FMOD.MODE.OPENMEMORY | FMOD.MODE.IGNORETAGS;

                if (data.Length >= 1500000)
                {
                    var modeStream = mode | FMOD.MODE.CREATESTREAM;
                    Check(fmodSystem.createStream(data, modeStream, ref exInfo, out sound));
                }
                else
                {
                    var modeSample = mode | FMOD.MODE.CREATESAMPLE;
                    Check(fmodSystem.createSound(data, modeSample, ref exInfo, out sound));
                }

                loaded3DSounds[key] = sound;
                return sound;
            }
        }

        // -------------------------
        // Pause/Resume
        // -------------------------
        public static void PauseAll()
        {
            // Pausing the master group silences every channel without touching each channel's own
            // pause flag.
            lock (_lock)
            {
                EnsureInitialized();
                Check(masterGroup.setPaused(true));
            }
        }

        /// <summary>
        /// Channels paused on their own, for example by PauseSource, stay paused after the group
        /// resumes.
        /// </summary>
        public static void ResumeAll()
        {
            lock (_lock)
            {
                EnsureInitialized();
                Check(masterGroup.setPaused(false));
            }
        }

        /// <summary>
        /// Unlike PauseAll, this returns quietly when not initialized. Each source's failure is
        /// swallowed so the loop still reaches the rest. Lock order here is global first, then each
        /// source's own lock inside PauseSource.
        /// </summary>
        public static void PauseAll3DSources()
        {
            lock (_lock)
            {
                if (!_initialized) return;

                foreach (var src in sources.Values)
                {
                    try { src.PauseSource(); } catch { }
                }
            }
        }

        /// <summary>
        /// Mirrors PauseAll3DSources: a silent return when not initialized, and per-source errors
        /// swallowed.
        /// </summary>
        public static void ResumeAll3DSources()
        {
            lock (_lock)
            {
                if (!_initialized) return;

                foreach (var src in sources.Values)
                {
                    try { src.ResumeSource(); } catch { }
                }
            }
        }

        /// <summary>
        /// Shutdown seguro:
        /// - para canais
        /// - libera sounds (release)
        /// - libera buffers pinned (depois do release)
        /// - fecha/release do sistema
        /// </summary>
        public static void Shutdown()
        {
            // Holds the global lock for the whole teardown, so no other guarded call can run
            // halfway through it.
            lock (_lock)
            {
                // A second Shutdown does nothing.
                if (_disposed) return;
                // Without a live system, the class is only marked disposed, so a later Init throws
                // instead of creating one.
                if (!_initialized)
                {
                    _disposed = true;
                    return;
                }

                try
                {
                    // Stop / clear sources
                    foreach (var src in sources.Values)
                    {
                        // StopAll ends in WithFmodLock on this thread, which the reentrant lock
                        // allows while _initialized is still true.
                        try { src.StopAll(); } catch { }
                    }
                    sources.Clear();

                    // Release 2D
                    foreach (var kv in loaded2DSounds)
                    {
                        // Sounds are released before their pinned buffers are freed, because
                        // memory-backed sounds may still read from those arrays until release.
                        try { kv.Value.release(); } catch { }
                    }
                    loaded2DSounds.Clear();

                    // Release 3D
                    foreach (var kv in loaded3DSounds)
                    {
                        try { kv.Value.release(); } catch { }
                    }
                    loaded3DSounds.Clear();

                    // Libera buffers depois (preferível)
                    foreach (var kv in _memoryBuffers2D)
                    {
                        try { kv.Value?.Release(); } catch { }
                    }
                    _memoryBuffers2D.Clear();

                    foreach (var kv in _memoryBuffers3D)
                    {
                        try { kv.Value?.Release(); } catch { }
                    }
                    _memoryBuffers3D.Clear();

                    // close shuts down output before release frees the system object.
                    fmodSystem.close();
                    fmodSystem.release();
                }
                finally
                {
                    // The flags are set even if close or release throws, so the class never stays
                    // half-alive. That exception still reaches the caller.
                    _initialized = false;
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Atualiza 3D:
        /// - Atualiza as sources (remove finalizados e aplica posição 3D).
        /// - Chama o update do FMOD no final.
        /// </summary>
        public static void Update()
        {
            // 1) Snapshot das sources (evita modificar dict enquanto itera)
            List<SoundSource> snapshot;
            // Only the list copy happens under the global lock; sources added during the update
            // are picked up next time.
            lock (_lock)
            {
                if (!_initialized) return;
                snapshot = new List<SoundSource>(sources.Values);
            }

            // 2) Atualiza sources fora do lock (SoundSource aplica FMOD no próprio método)
            for (int i = 0; i < snapshot.Count; i++)
            {
                // Update3D takes the global lock per call through WithFmodLock. Running it outside
                // this lock keeps the source lock from being taken while the global one is held
                // here. An error in one source does not stop the others.
                try { snapshot[i].Update3D(); } catch { }
            }

            // 3) FMOD update no final
            lock (_lock)
            {
                // Shutdown may have run on another thread between the two locked sections, so
                // initialization is checked again before touching the system.
                if (!_initialized) return;
                fmodSystem.update();
            }
        }

    }


    /// <summary>
    /// Representa uma instância ativa de som tocando.
    /// </summary>
    public class SoundInstance
    {
        public FMOD.Channel Channel { get; }
        /// <summary>
        /// Only SoundSource.Update3D calls InvokeFinishedSafe, so this fires only for instances
        /// held by a SoundSource, after a poll finds them no longer playing.
        /// </summary>
        public event Action OnFinished;

        public SoundInstance(FMOD.Channel channel)
        {
            Channel = channel;
        }

        /// <summary>
        /// Invoca OnFinished coletando exceptions de handlers (sem quebrar o loop).
        /// </summary>
        internal void InvokeFinishedSafe()
        {
            // Copying the delegate to a local keeps the invocation stable if a handler
            // unsubscribes while the loop runs.
            var handler = OnFinished;
            if (handler == null) return;

            // Each handler runs separately, so one that throws does not stop the later ones.
            foreach (Action cb in handler.GetInvocationList())
            {
                try { cb(); }
                catch { /* evita quebrar o loop por handler do usuário */ }
            }
        }

        /// <summary>
        /// The try sits inside the lambda, so FMOD errors are swallowed, but calling Stop before
        /// Init or after Shutdown still throws from the lifecycle check.
        /// </summary>
        public void Stop()
        {
            PELSARA.WithFmodLock(() =>
            {
                try
                {
                    if (Channel.hasHandle())
                        Channel.stop();
                }
                catch { }
            });
        }

        /// <summary>
        /// The pitch is clamped to 0.01–10: 0 becomes 0.01 and 20 becomes 10.
        /// </summary>
        public void SetPitch(float pitch)
        {
            PELSARA.WithFmodLock(() =>
            {
                try
                {
                    if (Channel.hasHandle())
                        Channel.setPitch(Math.Clamp(pitch, 0.01f, 10.0f));
                }
                catch { }
            });
        }

        /// <summary>
        /// The volume ramp smooths the change to avoid clicks. The value is clamped to 0–1, so 1.5
        /// plays at 1 and -0.2 at 0.
        /// </summary>
        public void SetVolume(float volume)
        {
            PELSARA.WithFmodLock(() =>
            {
                try
                {
                    if (Channel.hasHandle())
                    {
                        Channel.setVolumeRamp(true);
                        Channel.setVolume(Math.Clamp(volume, 0.0f, 1.0f));
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// The pan is passed as given, without clamping, unlike pitch and volume.
        /// </summary>
        public void SetPan(float pan)
        {
            PELSARA.WithFmodLock(() =>
            {
                try
                {
                    if (Channel.hasHandle())
                        Channel.setPan(pan);
                }
                catch { }
            });
        }

        /// <summary>
        /// Reports false rather than throwing on any failure: a missing handle, a non-OK isPlaying
        /// result, or the lifecycle exception after Shutdown. Update3D therefore treats all of
        /// these as finished.
        /// </summary>
        public bool IsPlaying()
        {
            try
            {
                bool playing = false;

                PELSARA.WithFmodLock(() =>
                {
                    if (!Channel.hasHandle()) { playing = false; return; }

                    var res = Channel.isPlaying(out bool b);
                    playing = (res == FMOD.RESULT.OK) && b;
                });

                return playing;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Representa uma fonte sonora 3D.
    /// </summary>
    public class SoundSource
    {
        /// <summary>
        /// Read when a sound is added and again on every Update3D, so changing them moves this
        /// source's channels on the next PELSARA.Update. Direction is not normalized.
        /// </summary>
        public FMOD.VECTOR Position { get; set; }
        public FMOD.VECTOR Velocity { get; set; }
        public FMOD.VECTOR Direction { get; set; }

        /// <summary>
        /// Guards only the sounds map; FMOD calls go through the global lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by file name, case-insensitively. Adding the same file again replaces the entry,
        /// and the older instance is no longer moved, paused or stopped by this source.
        /// </summary>
        private readonly Dictionary<string, SoundInstance> sounds =
            new Dictionary<string, SoundInstance>(StringComparer.OrdinalIgnoreCase);

        public SoundSource(FMOD.VECTOR position, FMOD.VECTOR velocity, FMOD.VECTOR direction)
        {
            Position = position;
            Velocity = velocity;
            Direction = direction;
        }

        public SoundInstance AddSound(string filename, bool loop = false)
        {
            FMOD.Sound soundRef;
            SoundInstance added = null;
            // Lock order is always the global lock first, then this source's lock, as in the
            // PELSARA paths that pause, resume or stop every source under the global lock; the
            // other order would deadlock against them.
            PELSARA.WithFmodLock(() =>
            {
                lock (_lock)
                {
                    // Load3DSound takes the global lock again; this is allowed because it is
                    // reentrant on this thread.
                    soundRef = PELSARA.Load3DSound(filename);

                    // play e ligação FMOD seguros
                    PELSARA.WithFmodLock(() =>
                    {
                        PELSARA.Check(PELSARA.fmodSystem.playSound(soundRef, PELSARA.masterGroup, true, out FMOD.Channel channel));
                        // If playSound gave no handle, the lambda returns early and AddSound
                        // returns null.
                        if (!channel.hasHandle()) return;

                        PELSARA.Check(channel.setMode(loop ? FMOD.MODE.LOOP_NORMAL : FMOD.MODE.LOOP_OFF));

                        var pos = Position;
                        var vel = Velocity;
                        PELSARA.Check(channel.set3DAttributes(ref pos, ref vel));

                        var dir = Direction;
                        PELSARA.Check(channel.set3DConeOrientation(ref dir));
                        // A 360° inside and outside angle covers every direction, so the cone
                        // orientation does not change volume here.
                        PELSARA.Check(channel.set3DConeSettings(360.0f, 360.0f, 1.0f));

                        // Starts silent like the 2D play methods; the caller must raise the volume
                        // through the returned instance or SetVolume.
                        channel.setVolume(0f);
                        channel.setPaused(false);

                        // guarda referência
                        added = sounds[filename] = new SoundInstance(channel);
                    });
                }
            });
            // Null when the channel had no handle; FMOD errors throw out of AddSound instead.
            return added;
        }

        /// <summary>
        /// The lookup happens under the source lock, but the FMOD call is made after releasing it.
        /// SoundInstance takes the global lock, and taking it while holding this lock would reverse
        /// the global-then-source order.
        /// </summary>
        public void SetPitch(string soundName, float pitch)
        {
            SoundInstance inst;
            lock (_lock) sounds.TryGetValue(soundName, out inst);
            inst?.SetPitch(pitch);
        }

        public void SetVolume(string soundName, float volume)
        {
            SoundInstance inst;
            lock (_lock) sounds.TryGetValue(soundName, out inst);
            inst?.SetVolume(volume);
        }

        public void SetPan(string soundName, float pan)
        {
            SoundInstance inst;
            lock (_lock) sounds.TryGetValue(soundName, out inst);
            inst?.SetPan(pan);
        }

        /// <summary>
        /// Sets the 3D attenuation range for one tracked sound. Unknown names are ignored.
        /// </summary>
        public void SetDistance(string soundName, float minDist, float maxDist)
        {
            SoundInstance inst;
            lock (_lock) sounds.TryGetValue(soundName, out inst);
            if (inst == null) return;

            PELSARA.WithFmodLock(() =>
            {
                try
                {
                    if (inst.Channel.hasHandle())
                        inst.Channel.set3DMinMaxDistance(minDist, maxDist);
                }
                catch { }
            });
        }

        /// <summary>
        /// Sets each channel's own pause flag, independent of the master group's pause.
        /// </summary>
        public void PauseSource()
        {
            List<SoundInstance> snapshot;
            lock (_lock)
            {
                snapshot = new List<SoundInstance>(sounds.Values);
            }

            PELSARA.WithFmodLock(() =>
            {
                foreach (var inst in snapshot)
                {
                    try
                    {
                        if (inst.Channel.hasHandle())
                            inst.Channel.setPaused(true);
                    }
                    catch { }
                }
            });
        }

        public void ResumeSource()
        {
            List<SoundInstance> snapshot;
            lock (_lock)
            {
                snapshot = new List<SoundInstance>(sounds.Values);
            }

            PELSARA.WithFmodLock(() =>
            {
                foreach (var inst in snapshot)
                {
                    try
                    {
                        if (inst.Channel.hasHandle())
                            inst.Channel.setPaused(false);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// The map is cleared before stopping, so a later Update3D raises no OnFinished for these
        /// instances. Stop throws after Shutdown; that is swallowed per instance.
        /// </summary>
        public void StopAll()
        {
            List<SoundInstance> snapshot;

            lock (_lock)
            {
                snapshot = new List<SoundInstance>(sounds.Values);
                sounds.Clear();
            }

            foreach (var inst in snapshot)
            {
                try { inst.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Atualiza 3D (chamado de PELSARA.Update):
        /// - remove finalizados
        /// - atualiza posição 3D
        /// </summary>
        internal void Update3D()
        {
            // Trabalhar com snapshot pode ser melhor: inclusive copia chave para remover depois,
            // evitando modificar coleção durante iteração.
            List<(string key, SoundInstance inst)> snapshot;
            // Keys are copied along with instances so finished entries can be removed afterwards
            // without changing the dictionary while iterating.
            lock (_lock)
            {
                snapshot = new List<(string, SoundInstance)>(sounds.Count);
                foreach (var kv in sounds)
                    snapshot.Add((kv.Key, kv.Value));
            }

            List<(string key, SoundInstance inst)> finished = null;

            for (int i = 0; i < snapshot.Count; i++)
            {
                var (key, inst) = snapshot[i];

                // Any "not playing" result counts, including one caused by an exception inside
                // IsPlaying, so such instances are reported finished and dropped.
                if (!inst.IsPlaying())
                {
                    // Evita crash de handler do usuário
                    try { inst.InvokeFinishedSafe(); } catch { }

                    (finished ??= new List<(string, SoundInstance)>()).Add((key, inst));
                    continue;
                }

                // Properties are read again per instance, so a change made during the loop reaches
                // later channels in the same pass.
                var pos = Position;
                var vel = Velocity;
                var dir = Direction;

                // Results are not checked, and errors are swallowed, so a failed update leaves
                // that channel where it was.
                PELSARA.WithFmodLock(() =>
                {
                    try
                    {
                        if (inst.Channel.hasHandle())
                        {
                            inst.Channel.set3DAttributes(ref pos, ref vel);
                            inst.Channel.set3DConeOrientation(ref dir);
                        }
                    }
                    catch { }
                });
            }

            if (finished == null) return;

            // Keys are removed afterwards under the lock, and only while they still hold the
            // finished instance; a sound added under the same key in the meantime stays.
            lock (_lock)
            {
                // Comparing references keeps a newer instance that AddSound stored under the same
                // key after the snapshot was taken.
                for (int i = 0; i < finished.Count; i++)
                    if (sounds.TryGetValue(finished[i].key, out var current) && current == finished[i].inst)
                        sounds.Remove(finished[i].key);
            }
        }
    }
}
