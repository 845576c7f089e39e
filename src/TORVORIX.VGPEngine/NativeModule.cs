/*
 * Holds ASIO host state in plain structs on the unmanaged heap and reaches managed objects (the
 * driver, plug-ins, the callback delegate) through GCHandles kept in their fields. A
 * ChannelManager borrows the VstChannels of a VstChannelManager, and cppLoadDriver needs both
 * managers and a registered driver. The buffer-switch callback that cppLoadDriver installs copies
 * each chain's input through its effects' two alternating data blocks to the output and feeds the
 * tuner. cppStart and cppStop only flip the flag that callback reads. The static constructor
 * registers a handler that stops and removes a driver still registered at domain unload or process
 * exit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

/// <summary>
/// The ASIO host: the registered driver (a GCHandle of the ASIO driver, zero while none is registered)
/// and, while it is loaded, the buffer-switch callback that feeds the channels.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal struct AsioDriver
{
    /// <summary>
    /// Set by cppRegisterDriver and zeroed by cppUnregisterDriver; cppIsDriverRegistered tests it.
    /// </summary>
    public IntPtr driver;
    /// <summary>
    /// Keeps the buffer-switch delegate alive while the driver may call it; allocated in
    /// cppLoadDriver after the buffers exist, freed by cppUnloadDriver or on a failed Start.
    /// </summary>
    public IntPtr bufferSwitch;
    /// <summary>
    /// Set only after Start succeeds and cleared by cppUnloadDriver; the unload handler reads it to
    /// decide whether to stop the driver.
    /// </summary>
    public bool loaded;
}

/// <summary>
/// Per chain: the two halves of the ASIO input and output buffers it is mapped to (index
/// chain * 2 + half) and its output volume, 0 to 100.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct AsioChannelManager
{
    /// <summary>
    /// Sizes volume (one entry per chain) and the two buffer arrays (two entries per chain).
    /// </summary>
    public int channelCount;
    /// <summary>
    /// Frames per buffer half, taken from the driver's preferred size at load; the callback
    /// processes exactly this many frames.
    /// </summary>
    public int bufferSize;
    public int* volume;
    /// <summary>
    /// The pointers come from the driver's CreateBuffers; these arrays only index them.
    /// </summary>
    public float** inputBuffers;
    public float** outputBuffers;
}

/// <summary>
/// An effect instance: the plug-in (a GCHandle), its state, and the data blocks of the chain it is in.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct VstEffectBase
{
    /// <summary>
    /// Unique within a VstEffectManager, taken from its nextInstanceId; the chain functions look
    /// effects up by it.
    /// </summary>
    public int instanceId;
    /// <summary>
    /// Read by the callback, which skips a bypassed effect without swapping data blocks.
    /// </summary>
    public bool bypassed;
    public bool editOpen;
    public IntPtr plugin;
    /// <summary>
    /// Repointed to the chain's blocks when the effect is added with cppVstAddEffect.
    /// </summary>
    public float** dataBlocks;
    public int size;
}

/// <summary>
/// The ordered effects of one chain and its two data blocks of size frames each.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct VstChannel
{
    /// <summary>
    /// Grown by doubling in cppVstAddEffect; count is the number of slots in use, capacity the
    /// number allocated.
    /// </summary>
    public VstEffectBase** effects;
    public int count;
    public int capacity;
    /// <summary>
    /// Two blocks of MaxBufferSize floats that the effects read from and write to in turn.
    /// </summary>
    public float** dataBlocks;
    public int size;
}

/// <summary>
/// Owns one VstChannel per chain: cppDeleteVstChannelManager releases their effects and frees their
/// blocks, while a ChannelManager only borrows them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct VstChannelManager
{
    public int channelCount;
    public VstChannel** channels;
}

/// <summary>
/// A chain: the ASIO channel it reads from and writes to, and its effects.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct Channel
{
    /// <summary>
    /// Read when cppLoadDriver builds the buffer list, so a change through cppSetAsioChannel takes
    /// effect at the next load.
    /// </summary>
    public int asioChannel;
    public VstChannel* vstChannel;
}

/// <summary>
/// The chains, whether they are processing, and the tuner: the chain it listens to, its window of
/// input samples and the last note (-1 for none) and tuning (0 to 16, 8 in tune) it found.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct ChannelManager
{
    public int channelCount;
    public Channel** channels;
    /// <summary>
    /// Set by cppStart and cleared by cppStop; while false the callback writes silence.
    /// </summary>
    public bool processing;
    public int tunerChannel;
    /// <summary>
    /// TunerWindowSize samples, filled across callbacks; tunerFill is the next write position.
    /// </summary>
    public float* tunerWindow;
    public int tunerFill;
    public int tunerNote;
    public int tunerTuning;
}

/// <summary>
/// The effect store: the plug-in files found in the VST folders (index = store id), and the next
/// instance id to give out.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass, UnsafeValueType]
internal unsafe struct VstEffectManager
{
    /// <summary>
    /// Sorted full paths of the plug-in files; the whole vector is replaced on each rescan.
    /// </summary>
    public std.NativeStringVector* store;
    /// <summary>
    /// Starts at 1, so no instance id is 0 or -1.
    /// </summary>
    public int nextInstanceId;
}

/// <summary>
/// The functions take and return raw pointers: each struct made by a cppNew function is freed by
/// its matching cppDelete function.
/// </summary>
internal static unsafe class NativeModule
{
    /// <summary>
    /// The largest ASIO buffer the chains' data blocks take, in frames.
    /// </summary>
    internal const int MaxBufferSize = 4096;
    /// <summary>
    /// Samples collected before each pitch estimate; half of it also bounds the longest lag
    /// searched.
    /// </summary>
    private const int TunerWindowSize = 4096;

    /// <summary>
    /// The last registered driver, kept so the unload handler can shut it down; null when none is
    /// registered.
    /// </summary>
    private static AsioDriver* _registeredDriver;

    static NativeModule()
    {
        // Runs on first use of NativeModule; the handler then fires on domain unload or process
        // exit.
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(new EventHandler(UnloadRegisteredDriver));
    }

    private static void UnloadRegisteredDriver(object source, EventArgs arguments)
    {
        if (_registeredDriver != null)
        {
            // Stopping and disposing the buffers comes first, because unregistering removes the
            // driver that owns them.
            if (cppIsDriverLoaded(_registeredDriver))
                cppUnloadDriver(_registeredDriver);
            cppUnregisterDriver(_registeredDriver);
        }
    }

    #region memory

    private static T* New<T>() where T : unmanaged
    {
        // AllocHGlobal memory is not zeroed, so the struct is cleared: pointers start null and
        // counts at zero.
        T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
        *p = default(T);
        return p;
    }

    private static T** NewArray<T>(int count) where T : unmanaged
    {
        // At least one slot is allocated, so a zero count still gives a block that Free can
        // release.
        T** p = (T**)Marshal.AllocHGlobal(Math.Max(count, 1) * sizeof(IntPtr));
        for (int i = 0; i < count; i++)
            p[i] = null;
        return p;
    }

    private static void Free(void* p)
    {
        if (p != null)
            Marshal.FreeHGlobal((IntPtr)p);
    }

    private static object Target(IntPtr handle)
    {
        // Native structs hold managed objects only as GCHandle pointers, with zero standing for
        // none.
        return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target;
    }

    private static void FreeHandle(ref IntPtr handle)
    {
        if (handle != IntPtr.Zero)
            GCHandle.FromIntPtr(handle).Free();
        // Zeroed so that a second call does nothing and the registration and load checks see the
        // handle as gone.
        handle = IntPtr.Zero;
    }

    /// <summary>
    /// Copies count characters of source from position into target (all that remain for
    /// uint.MaxValue): up to 7 inline, more into a heap block whose address is the first word.
    /// </summary>
    internal static void Assign(std.BasicString* target, std.BasicString* source, uint position, uint count)
    {
        // The start is clamped to the source length, and length is the smaller of count and what
        // remains: size 10, position 4, count uint.MaxValue gives 6.
        int sourceSize = *(int*)((byte*)source + std.BasicString.SizeOffset);
        // A capacity of 8 or more means the characters sit in a heap block whose address is the
        // first word; otherwise they sit inline in the struct.
        char* sourceChars = 8u <= (uint)(*(int*)((byte*)source + std.BasicString.CapacityOffset)) ? *(char**)source : (char*)source;
        int length = (int)Math.Min(count, (uint)Math.Max(0, sourceSize - (int)Math.Min(position, (uint)sourceSize)));
        char* chars = (char*)target;
        if (length > 7)
        {
            chars = (char*)Marshal.AllocHGlobal((length + 1) * sizeof(char));
            // Remembered so that delete can find and free the block later.
            _heapBlocks[(int)(long)chars] = (IntPtr)chars;
        }
        for (int i = 0; i < length; i++)
            chars[i] = sourceChars[position + i];
        // The terminator follows the last character; inline it lands at index 7 at most.
        chars[length] = '\0';
        // Above 7 characters the target's first word points at the block and its capacity becomes
        // length, 8 or more; shorter strings get capacity 7, so the capacity test used when
        // reading agrees with where the characters were written.
        if (length > 7)
            *(char**)target = chars;
        *(int*)((byte*)target + std.BasicString.SizeOffset) = length;
        *(int*)((byte*)target + std.BasicString.CapacityOffset) = Math.Max(length, 7);
    }

    /// <summary>
    /// The heap blocks Assign made, by the low word of their address that delete is given.
    /// </summary>
    private static readonly Dictionary<int, IntPtr> _heapBlocks = new Dictionary<int, IntPtr>();

    internal static void delete(int block)
    {
        IntPtr p;
        // Unknown keys are ignored, so deleting the same block twice frees it once.
        if (_heapBlocks.TryGetValue(block, out p))
        {
            _heapBlocks.Remove(block);
            Marshal.FreeHGlobal(p);
        }
    }

    internal static std.NativeStringVector* cppNewStringVector(IList<string> strings)
    {
        std.NativeStringVector* v = New<std.NativeStringVector>();
        v->count = strings.Count;
        // One string pointer per item, all starting null.
        v->items = NewArray<char>(strings.Count);
        for (int i = 0; i < strings.Count; i++)
            v->items[i] = (char*)Marshal.StringToHGlobalUni(strings[i]);
        return v;
    }

    internal static string[] cppGetStrings(std.NativeStringVector* v)
    {
        string[] strings = new string[v->count];
        for (int i = 0; i < v->count; i++)
            strings[i] = new string(v->items[i]);
        return strings;
    }

    internal static void cppDeleteStringVector(std.NativeStringVector* v)
    {
        // A null vector is accepted, so the first scan can call this before any store exists.
        if (v == null)
            return;
        for (int i = 0; i < v->count; i++)
            Free(v->items[i]);
        Free(v->items);
        Free(v);
    }

    #endregion

    #region ASIO driver

    private static Asio.AsioDriver Driver(AsioDriver* d)
    {
        // Recovers the managed driver from its handle; null when none is registered.
        return (Asio.AsioDriver)Target(d->driver);
    }

    internal static std.NativeStringVector* cppGetAsioDriverList()
    {
        return cppNewStringVector(Asio.AsioDrivers.GetDriverNames());
    }

    internal static AsioDriver* cppNewAsioDriver()
    {
        return New<AsioDriver>();
    }

    /// <summary>
    /// Loads and initializes the named driver. False when it cannot be loaded or initialized.
    /// </summary>
    internal static bool cppRegisterDriver(AsioDriver* d, string name)
    {
        // After a successful load the driver is reached through AsioDrivers.Current.
        if (!Asio.AsioDrivers.LoadDriver(name))
            return false;
        if (!Asio.AsioDrivers.Current.Init())
        {
            // A driver that failed Init is removed, so none is left current after the failure.
            Asio.AsioDrivers.RemoveCurrentDriver();
            return false;
        }
        // The handle keeps the managed driver reachable from the native struct until
        // cppUnregisterDriver frees it.
        d->driver = GCHandle.ToIntPtr(GCHandle.Alloc(Asio.AsioDrivers.Current));
        // Only the last registered driver is remembered for the unload handler.
        _registeredDriver = d;
        return true;
    }

    internal static bool cppIsDriverRegistered(AsioDriver* d)
    {
        return d->driver != IntPtr.Zero;
    }

    /// <summary>
    /// Removing the driver exits it.
    /// </summary>
    internal static void cppUnregisterDriver(AsioDriver* d)
    {
        // Runs even when no handle is set; FreeHandle then does nothing.
        Asio.AsioDrivers.RemoveCurrentDriver();
        FreeHandle(ref d->driver);
        // Cleared so the unload handler does not unregister the driver again.
        _registeredDriver = null;
    }

    /// <summary>
    /// Creates the buffers of every chain's ASIO channel, with a callback that runs the chains, and
    /// starts the driver.
    /// </summary>
    internal static bool cppLoadDriver(AsioDriver* d, AsioChannelManager* acm, ChannelManager* cm)
    {
        Asio.AsioDriver driver = Driver(d);
        // Two entries per chain, the even index for input and the odd for output, both on that
        // chain's ASIO channel; chain 1 uses entries 2 and 3.
        Asio.AsioBufferInfo[] infos = new Asio.AsioBufferInfo[2 * cm->channelCount];
        for (int i = 0; i < infos.Length; i++)
        {
            infos[i] = new Asio.AsioBufferInfo();
            infos[i].IsInput = i % 2 == 0;
            infos[i].ChannelNum = cm->channels[i / 2]->asioChannel;
        }
        // The callback captures the struct addresses, so the driver, channel and chain structs
        // stay in use for as long as the driver is loaded.
        IntPtr driverPtr = (IntPtr)d, acmPtr = (IntPtr)acm, cmPtr = (IntPtr)cm;
        Asio.AsioBufferSwitch bufferSwitch = delegate (int half)
        {
            cppBufferSwitch((AsioDriver*)driverPtr, (AsioChannelManager*)acmPtr, (ChannelManager*)cmPtr, half);
        };
        // The driver's preferred size, 0 when no driver is registered.
        int bufferSize = cppGetBufferSize(d);
        if (!driver.CreateBuffers(infos, bufferSize, bufferSwitch))
            return false;
        for (int i = 0; i < infos.Length; i++)
        {
            // Each entry's two halves go to slots chain*2 and chain*2+1: entry 3 (chain 1 output)
            // fills outputBuffers[2] and [3], which the callback reads as chain*2 + half.
            float** buffers = i % 2 == 0 ? acm->inputBuffers : acm->outputBuffers;
            buffers[i / 2 * 2] = (float*)infos[i].Buffers[0];
            buffers[i / 2 * 2 + 1] = (float*)infos[i].Buffers[1];
        }
        acm->bufferSize = bufferSize;
        // The GCHandle keeps the delegate from being collected while the driver calls it.
        d->bufferSwitch = GCHandle.ToIntPtr(GCHandle.Alloc(bufferSwitch));
        if (!driver.Start())
        {
            // On a failed start the buffers and the delegate handle are released and loaded stays
            // false.
            driver.DisposeBuffers();
            FreeHandle(ref d->bufferSwitch);
            return false;
        }
        d->loaded = true;
        return true;
    }

    internal static bool cppIsDriverLoaded(AsioDriver* d)
    {
        return d->loaded;
    }

    internal static void cppUnloadDriver(AsioDriver* d)
    {
        Asio.AsioDriver driver = Driver(d);
        // Stop comes before DisposeBuffers, so the callback no longer runs on buffers being freed.
        driver.Stop();
        driver.DisposeBuffers();
        FreeHandle(ref d->bufferSwitch);
        d->loaded = false;
    }

    internal static void cppDeleteAsioDriver(AsioDriver* d)
    {
        Free(d);
    }

    /// <summary>
    /// This and the driver queries below do nothing, or answer 0 or false, when no driver is
    /// registered.
    /// </summary>
    internal static void cppDriverShowControlPanel(AsioDriver* d)
    {
        if (cppIsDriverRegistered(d))
            Driver(d).ControlPanel();
    }

    internal static bool cppDriverCheckSampleRate(AsioDriver* d, double sampleRate)
    {
        return cppIsDriverRegistered(d) && Driver(d).CanSampleRate(sampleRate);
    }

    internal static double cppDriverGetSampleRate(AsioDriver* d)
    {
        return cppIsDriverRegistered(d) ? Driver(d).GetSampleRate() : 0.0;
    }

    internal static void cppDriverSetSampleRate(AsioDriver* d, double sampleRate)
    {
        if (cppIsDriverRegistered(d))
            Driver(d).SetSampleRate(sampleRate);
    }

    internal static int cppGetInputChannelCount(AsioDriver* d)
    {
        int inputs = 0, outputs = 0;
        if (cppIsDriverRegistered(d))
            Driver(d).GetChannels(out inputs, out outputs);
        return inputs;
    }

    internal static int cppGetOutputChannelCount(AsioDriver* d)
    {
        int inputs = 0, outputs = 0;
        if (cppIsDriverRegistered(d))
            Driver(d).GetChannels(out inputs, out outputs);
        return outputs;
    }

    /// <summary>
    /// Input and output latency in samples.
    /// </summary>
    internal static void cppGetLatencies(AsioDriver* d, out int inputLatency, out int outputLatency)
    {
        inputLatency = outputLatency = 0;
        if (cppIsDriverRegistered(d))
            Driver(d).GetLatencies(out inputLatency, out outputLatency);
    }

    internal static int cppGetBufferSize(AsioDriver* d)
    {
        // Only preferredSize is used; the other sizes are discarded.
        int minSize, maxSize, preferredSize = 0, granularity;
        if (cppIsDriverRegistered(d))
            Driver(d).GetBufferSize(out minSize, out maxSize, out preferredSize, out granularity);
        return preferredSize;
    }

    #endregion

    #region channels

    internal static AsioChannelManager* cppNewAsioChannelManager(int channelCount)
    {
        AsioChannelManager* acm = New<AsioChannelManager>();
        acm->channelCount = channelCount;
        // One volume per chain, starting at 100, which the callback turns into a gain of 1.
        acm->volume = (int*)Marshal.AllocHGlobal(channelCount * sizeof(int));
        for (int i = 0; i < channelCount; i++)
            acm->volume[i] = 100;
        // Two halves per chain, indexed chain*2 + half.
        acm->inputBuffers = NewArray<float>(2 * channelCount);
        acm->outputBuffers = NewArray<float>(2 * channelCount);
        return acm;
    }

    internal static void cppDeleteAsioChannelManager(AsioChannelManager* acm)
    {
        Free(acm->volume);
        // Only the arrays are freed; the buffers they point at came from the driver's
        // CreateBuffers and go with DisposeBuffers.
        Free(acm->inputBuffers);
        Free(acm->outputBuffers);
        Free(acm);
    }

    internal static int cppDriverGetOutputChannelVolume(AsioChannelManager* acm, int channel)
    {
        // Channels out of range read as 0, and setting them is ignored.
        return channel >= 0 && channel < acm->channelCount ? acm->volume[channel] : 0;
    }

    internal static void cppDriverSetOutputChannelVolume(AsioChannelManager* acm, int channel, int volume)
    {
        if (channel >= 0 && channel < acm->channelCount)
            acm->volume[channel] = volume;
    }

    internal static VstChannelManager* cppNewVstChannelManager(int channelCount)
    {
        VstChannelManager* vcm = New<VstChannelManager>();
        vcm->channelCount = channelCount;
        vcm->channels = NewArray<VstChannel>(channelCount);
        for (int i = 0; i < channelCount; i++)
        {
            VstChannel* vc = New<VstChannel>();
            // Every chain's blocks have the fixed MaxBufferSize, whatever the driver's buffer
            // size.
            vc->size = MaxBufferSize;
            vc->dataBlocks = NewArray<float>(2);
            vc->dataBlocks[0] = (float*)Marshal.AllocHGlobal(MaxBufferSize * sizeof(float));
            vc->dataBlocks[1] = (float*)Marshal.AllocHGlobal(MaxBufferSize * sizeof(float));
            vcm->channels[i] = vc;
        }
        return vcm;
    }

    internal static void cppDeleteVstChannelManager(VstChannelManager* vcm)
    {
        for (int i = 0; i < vcm->channelCount; i++)
        {
            VstChannel* vc = vcm->channels[i];
            // Effects are released first, which closes their plug-ins and frees their handles
            // before the channel's memory goes.
            cppVstClearChannel(vc);
            Free(vc->effects);
            Free(vc->dataBlocks[0]);
            Free(vc->dataBlocks[1]);
            Free(vc->dataBlocks);
            Free(vc);
        }
        Free(vcm->channels);
        Free(vcm);
    }

    /// <summary>
    /// Chain i takes ASIO channel i and the i-th VstChannel until Start maps it.
    /// </summary>
    internal static ChannelManager* cppNewChannelManager(VstChannelManager* vcm)
    {
        ChannelManager* cm = New<ChannelManager>();
        cm->channelCount = vcm->channelCount;
        // Chain i borrows channel i of vcm, so vcm is deleted only after this manager.
        cm->channels = NewArray<Channel>(cm->channelCount);
        for (int i = 0; i < cm->channelCount; i++)
        {
            cm->channels[i] = New<Channel>();
            cm->channels[i]->asioChannel = i;
            cm->channels[i]->vstChannel = vcm->channels[i];
        }
        // Allocated before cppSetTuner, which points the tuner at chain 0.
        cm->tunerWindow = (float*)Marshal.AllocHGlobal(TunerWindowSize * sizeof(float));
        cppSetTuner(cm, 0);
        return cm;
    }

    internal static void cppDeleteChannelManager(ChannelManager* cm)
    {
        // Only the Channel structs are freed; their VstChannels belong to the VstChannelManager.
        for (int i = 0; i < cm->channelCount; i++)
            Free(cm->channels[i]);
        Free(cm->channels);
        Free(cm->tunerWindow);
        Free(cm);
    }

    internal static Channel* cppGetChannel(ChannelManager* cm, int channel)
    {
        return channel >= 0 && channel < cm->channelCount ? cm->channels[channel] : null;
    }

    internal static VstChannel* cppGetChannel(Channel* c)
    {
        // Null passes through, so cppGetChannel(cppGetChannel(cm, i)) gives null for a bad index.
        return c == null ? null : c->vstChannel;
    }

    internal static void cppSetAsioChannel(Channel* c, int asioChannel)
    {
        c->asioChannel = asioChannel;
    }

    internal static float** cppGetChannelDataBlocks(VstChannel* vc)
    {
        return vc->dataBlocks;
    }

    internal static int cppGetChannelSize(VstChannel* vc)
    {
        return vc->size;
    }

    internal static void cppStart(ChannelManager* cm)
    {
        // Read by the callback on every buffer switch, so processing starts or stops at the next
        // switch.
        cm->processing = true;
    }

    internal static void cppStop(ChannelManager* cm)
    {
        cm->processing = false;
    }

    /// <summary>
    /// Points the tuner at a chain's input and forgets what it heard before.
    /// </summary>
    internal static void cppSetTuner(ChannelManager* cm, int channel)
    {
        cm->tunerChannel = channel;
        // Restarting the fill drops the samples collected so far; note -1 and tuning 8 stand for
        // nothing heard yet.
        cm->tunerFill = 0;
        cm->tunerNote = -1;
        cm->tunerTuning = 8;
    }

    internal static int cppGetTunerNote(ChannelManager* cm)
    {
        return cm->tunerNote;
    }

    internal static int cppGetTunerNoteTuning(ChannelManager* cm)
    {
        return cm->tunerTuning;
    }

    /// <summary>
    /// The ASIO callback: each chain's input runs through its effects that are not bypassed and
    /// goes out at its volume; the tuner chain's input feeds the tuner.
    /// </summary>
    private static void cppBufferSwitch(AsioDriver* d, AsioChannelManager* acm, ChannelManager* cm, int half)
    {
        // The data blocks hold MaxBufferSize frames, so the copies below rely on the load-time
        // buffer size staying within it.
        int frames = acm->bufferSize;
        for (int c = 0; c < cm->channelCount; c++)
        {
            // half picks which of the driver's two buffer halves is current for this switch.
            float* input = acm->inputBuffers[c * 2 + half];
            float* output = acm->outputBuffers[c * 2 + half];
            if (!cm->processing)
            {
                // While stopped every output half is silenced and the tuner gets no input.
                for (int i = 0; i < frames; i++)
                    output[i] = 0f;
                continue;
            }
            VstChannel* vc = cm->channels[c]->vstChannel;
            float* block = vc->dataBlocks[0];
            // Input is copied into the first block, so effects never write into the driver's
            // buffer.
            for (int i = 0; i < frames; i++)
                block[i] = input[i];
            for (int e = 0; e < vc->count; e++)
            {
                VstEffectBase* effect = vc->effects[e];
                if (effect->bypassed)
                    continue;
                // Each active effect reads the current block and writes the other; with two active
                // effects the result ends back in dataBlocks[0].
                float* next = block == vc->dataBlocks[0] ? vc->dataBlocks[1] : vc->dataBlocks[0];
                ((Vst.VstPlugin)Target(effect->plugin)).Process((IntPtr)block, (IntPtr)next, frames);
                block = next;
            }
            // Volume 50 gives a gain of 0.5, applied to whichever block was written last.
            float gain = acm->volume[c] / 100f;
            for (int i = 0; i < frames; i++)
                output[i] = block[i] * gain;
            // The tuner hears the raw input, before effects and volume.
            if (c == cm->tunerChannel)
                cppTunerFeed(d, cm, input, frames);
        }
    }

    private static void cppTunerFeed(AsioDriver* d, ChannelManager* cm, float* input, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // The window fills across switches: with 512 frames per switch, 8 switches fill 4096
            // samples.
            cm->tunerWindow[cm->tunerFill++] = input[i];
            if (cm->tunerFill == TunerWindowSize)
            {
                // With no registered driver the sample rate reads 0 and the estimate reports no
                // note.
                cppTunerEstimate(cm, cppDriverGetSampleRate(d));
                cm->tunerFill = 0;
            }
        }
    }

    /// <summary>
    /// Finds the period of the window by its normalized autocorrelation: the first peak after the
    /// curve has gone below zero that reaches 90% of the highest peak, refined by a parabola through
    /// its neighbours. The pitch gives the note (C = 0) and the distance from it in steps of about 6
    /// cents (8 = in tune). A quiet window or no clear peak gives note -1.
    /// </summary>
    private static void cppTunerEstimate(ChannelManager* cm, double sampleRate)
    {
        float* x = cm->tunerWindow;
        int n = TunerWindowSize;
        double energy = 0.0;
        for (int i = 0; i < n; i++)
            energy += x[i] * x[i];
        // Reset first, so every early return reports no note.
        cm->tunerNote = -1;
        cm->tunerTuning = 8;
        // An RMS level below 0.005 counts as silence.
        if (Math.Sqrt(energy / n) < 0.005 || sampleRate <= 0.0)
            return;

        // The lags cover 1500 Hz down to 50 Hz: at 48000 Hz minLag is 32 and maxLag is min(2048,
        // 960) = 960.
        int minLag = Math.Max(2, (int)(sampleRate / 1500.0));
        int maxLag = Math.Min(n / 2, (int)(sampleRate / 50.0));
        // One spare entry past maxLag lets the peak test read lag + 1.
        double[] nsdf = new double[maxLag + 2];
        for (int lag = 1; lag <= maxLag + 1; lag++)
        {
            double acf = 0.0, m = 0.0;
            for (int i = 0; i < n - lag; i++)
            {
                acf += x[i] * x[i + lag];
                m += x[i] * x[i] + x[i + lag] * x[i + lag];
            }
            // 2*acf/m lies between -1 and 1, where 1 means the window repeats exactly at this lag.
            nsdf[lag] = m > 0.0 ? 2.0 * acf / m : 0.0;
        }

        List<int> peaks = new List<int>();
        double highest = 0.0;
        bool crossed = false;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            // Peaks before the first dip below zero belong to the lobe around lag zero and are
            // skipped.
            crossed |= nsdf[lag] < 0.0;
            if (crossed && nsdf[lag] > 0.0 && nsdf[lag] >= nsdf[lag - 1] && nsdf[lag] > nsdf[lag + 1])
            {
                peaks.Add(lag);
                highest = Math.Max(highest, nsdf[lag]);
            }
        }
        // With no peak at all highest stays 0, so this return also covers an empty list before
        // Find.
        if (highest < 0.5)
            return;
        // The first peak within 90% of the highest wins, so a stronger peak at twice the period
        // does not give a note an octave low.
        int peak = peaks.Find(p => nsdf[p] >= 0.9 * highest);
        double a = nsdf[peak - 1], b = nsdf[peak], c = nsdf[peak + 1];
        double denominator = a - 2.0 * b + c;
        // The parabola's vertex: a 0.8, b 0.9, c 0.85 gives denominator -0.15 and offset
        // 0.5*(-0.05)/(-0.15) ≈ 0.17, so period = peak + 0.17.
        double period = peak + (denominator != 0.0 ? 0.5 * (a - c) / denominator : 0.0);

        // MIDI number of the frequency sampleRate/period; 48000/109.09 ≈ 440 Hz gives 69.
        double midi = 69.0 + 12.0 * Math.Log(sampleRate / period / 440.0, 2.0);
        int nearest = (int)Math.Round(midi);
        // Adding 12 keeps the result between 0 and 11; MIDI 69 gives 9, which is A when C is 0.
        cm->tunerNote = ((nearest % 12) + 12) % 12;
        // Cents off the nearest note are divided by 6: 12 cents sharp gives 8 + 2 = 10, and the
        // result is clamped to 0..16.
        cm->tunerTuning = Math.Max(0, Math.Min(16, 8 + (int)Math.Round((midi - nearest) * 100.0 / 6.0)));
    }

    #endregion

    #region effects

    /// <summary>
    /// The plug-in files of the folders and their subfolders, in path order; missing folders are
    /// skipped.
    /// </summary>
    internal static VstEffectManager* cppNewVstEffectManager(StringCollection vstEffectPaths)
    {
        VstEffectManager* vem = New<VstEffectManager>();
        vem->nextInstanceId = 1;
        cppScanVstFolders(vem, vstEffectPaths);
        return vem;
    }

    internal static void cppScanVstFolders(VstEffectManager* vem, StringCollection vstEffectPaths)
    {
        List<string> files = new List<string>();
        if (vstEffectPaths != null)
        {
            foreach (string path in vstEffectPaths)
            {
                // Folders that do not exist are skipped; a file under two listed folders is listed
                // once for each.
                if (Directory.Exists(path))
                    files.AddRange(Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories));
            }
        }
        // Sorting keeps a file's store id the same across scans of the same files.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        // The old store is freed first; store ids given out earlier now refer to the new order.
        cppDeleteStringVector(vem->store);
        vem->store = cppNewStringVector(files);
    }

    internal static void cppDeleteVstEffectManager(VstEffectManager* vem)
    {
        cppDeleteStringVector(vem->store);
        Free(vem);
    }

    internal static string[] cppGetVstEffectNames(VstEffectManager* vem)
    {
        // Names keep the store's order, so a name's index is its store id.
        string[] names = cppGetStrings(vem->store);
        for (int i = 0; i < names.Length; i++)
            names[i] = Path.GetFileNameWithoutExtension(names[i]);
        return names;
    }

    /// <summary>
    /// A new instance of the store's effect, working on the given data blocks; null when the store
    /// has no such effect or it does not open.
    /// </summary>
    internal static VstEffectBase* cppGetVstEffect(VstEffectManager* vem, int effectStoreId, float** dataBlocks, int size)
    {
        // Ids outside the store return null before any plug-in is opened.
        if (effectStoreId < 0 || effectStoreId >= vem->store->count)
            return null;
        Vst.VstPlugin plugin = Vst.VstPlugin.Open(new string(vem->store->items[effectStoreId]));
        if (plugin == null)
            return null;
        VstEffectBase* effect = New<VstEffectBase>();
        // An id is used up only when the plug-in opened.
        effect->instanceId = vem->nextInstanceId++;
        effect->plugin = GCHandle.ToIntPtr(GCHandle.Alloc(plugin));
        // Provisional; cppVstAddEffect repoints them at the chain's blocks.
        effect->dataBlocks = dataBlocks;
        effect->size = size;
        return effect;
    }

    private static Vst.VstPlugin Plugin(VstEffectBase* effect)
    {
        return (Vst.VstPlugin)Target(effect->plugin);
    }

    /// <summary>
    /// Closes the editor, closes the plug-in and frees the effect.
    /// </summary>
    internal static void cppReleaseVstEffect(VstEffectBase* effect)
    {
        // The plug-in is closed before its handle is freed, because the handle is the only way to
        // reach it.
        Plugin(effect).Close();
        FreeHandle(ref effect->plugin);
        Free(effect);
    }

    /// <summary>
    /// Puts the effect at location (past the end: last) and returns its instance id; -1 without an
    /// effect.
    /// </summary>
    internal static int cppVstAddEffect(VstChannel* vc, VstEffectBase* effect, int location)
    {
        if (effect == null)
            return -1;
        // When full, capacity goes 0 to 8 to 16 and so on, and the reallocation keeps the existing
        // pointers.
        if (vc->count == vc->capacity)
        {
            vc->capacity = vc->capacity == 0 ? 8 : vc->capacity * 2;
            vc->effects = (VstEffectBase**)(vc->effects == null
                ? Marshal.AllocHGlobal(vc->capacity * sizeof(IntPtr))
                : Marshal.ReAllocHGlobal((IntPtr)vc->effects, (IntPtr)(vc->capacity * sizeof(IntPtr))));
        }
        // Clamped: with 3 effects, location 10 appends at 3 and -2 inserts at 0.
        location = Math.Max(0, Math.Min(location, vc->count));
        for (int i = vc->count; i > location; i--)
            vc->effects[i] = vc->effects[i - 1];
        vc->effects[location] = effect;
        vc->count++;
        effect->dataBlocks = vc->dataBlocks;
        effect->size = vc->size;
        return effect->instanceId;
    }

    internal static int cppVstFindEffect(VstChannel* vc, int instanceId)
    {
        // A null chain finds nothing and gives -1.
        for (int i = 0; vc != null && i < vc->count; i++)
        {
            if (vc->effects[i]->instanceId == instanceId)
                return i;
        }
        return -1;
    }

    internal static int cppVstGetEffectCount(VstChannel* vc)
    {
        return vc->count;
    }

    internal static VstEffectBase* cppVstGetEffect(VstChannel* vc, int index)
    {
        return vc->effects[index];
    }

    private static VstEffectBase* cppVstGetEffectById(VstChannel* vc, int instanceId)
    {
        int index = cppVstFindEffect(vc, instanceId);
        return index < 0 ? null : vc->effects[index];
    }

    /// <summary>
    /// Takes the effect out of the chain without releasing it; null when the chain lacks it.
    /// </summary>
    internal static VstEffectBase* cppVstRemoveEffect(VstChannel* vc, int instanceId)
    {
        int index = cppVstFindEffect(vc, instanceId);
        if (index < 0)
            return null;
        VstEffectBase* effect = vc->effects[index];
        // Later effects shift down one slot; capacity stays as it was.
        vc->count--;
        for (int i = index; i < vc->count; i++)
            vc->effects[i] = vc->effects[i + 1];
        // The caller now owns the effect and releases it or adds it to a chain.
        return effect;
    }

    internal static bool cppVstDeleteEffect(VstChannel* vc, int instanceId)
    {
        VstEffectBase* effect = cppVstRemoveEffect(vc, instanceId);
        if (effect == null)
            return false;
        cppReleaseVstEffect(effect);
        return true;
    }

    internal static void cppVstClearChannel(VstChannel* vc)
    {
        // Each effect is released; the effects array keeps its capacity for reuse.
        for (int i = 0; i < vc->count; i++)
            cppReleaseVstEffect(vc->effects[i]);
        vc->count = 0;
    }

    internal static string cppVstGetEffectName(VstEffectBase* effect)
    {
        return Plugin(effect).Name;
    }

    internal static bool cppVstEffectIsBypassed(VstEffectBase* effect)
    {
        return effect->bypassed;
    }

    internal static bool cppVstEffectBypass(VstChannel* vc, int instanceId, bool bypass)
    {
        // The callback skips a bypassed effect from the next buffer switch on.
        VstEffectBase* effect = cppVstGetEffectById(vc, instanceId);
        if (effect == null)
            return false;
        effect->bypassed = bypass;
        return true;
    }

    internal static bool cppVstEffectIsRemote(VstChannel* vc, int instanceId)
    {
        VstEffectBase* effect = cppVstGetEffectById(vc, instanceId);
        return effect != null && Plugin(effect).IsRemote;
    }

    internal static bool cppVstEffectIsEditOpen(VstChannel* vc, int instanceId)
    {
        VstEffectBase* effect = cppVstGetEffectById(vc, instanceId);
        // editOpen tracks only calls made through cppVstEditEffect and cppVstCloseEditWindow.
        return effect != null && effect->editOpen;
    }

    /// <summary>
    /// Opens the effect's editor in the window hwnd (0: its own window) and gives its size.
    /// </summary>
    internal static bool cppVstEditEffect(VstChannel* vc, int instanceId, int hwnd, out int width, out int height)
    {
        width = height = 0;
        VstEffectBase* effect = cppVstGetEffectById(vc, instanceId);
        if (effect == null)
            return false;
        // hwnd is widened to a window handle; the editor's size comes back through width and
        // height.
        Plugin(effect).OpenEditor((IntPtr)hwnd, out width, out height);
        effect->editOpen = true;
        return true;
    }

    internal static void cppVstCloseEditWindow(VstChannel* vc, int instanceId)
    {
        VstEffectBase* effect = cppVstGetEffectById(vc, instanceId);
        // Closing an effect whose editor is not open does nothing.
        if (effect != null && effect->editOpen)
        {
            Plugin(effect).CloseEditor();
            effect->editOpen = false;
        }
    }

    internal static byte[] cppVstGetChunk(VstEffectBase* effect)
    {
        // The chunk is the plug-in's state as bytes, handed to and from the plug-in as is.
        return Plugin(effect).GetChunk();
    }

    internal static void cppVstSetChunk(VstEffectBase* effect, byte[] chunk)
    {
        Plugin(effect).SetChunk(chunk);
    }

    #endregion
}
