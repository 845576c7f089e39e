/*
 * Wraps a native audio engine, held as raw pointers, in a managed class: an ASIO driver, ASIO and
 * VST channel managers, a general channel manager and a VST effect manager. Most ASIO members
 * first check _asioDriver for null and throw VGPEngineException, then forward their arguments to a
 * NativeModule function. VST members find a native channel either by index through _channelManager
 * or by effect instance id through FindEffectChannel. Dispose calls ShutDown. VstEffectListItem is
 * a plain holder for an effect's name, instance id and bypass flag.
 */
using System;
using System.Runtime.InteropServices;

namespace TORVORIX.VGPEngine
{
    /// <summary>
    /// Thrown by the ASIO members when no driver is loaded; the message is passed to the base
    /// Exception unchanged.
    /// </summary>
    public class VGPEngineException : Exception
    {
        public VGPEngineException(string exceptionMessage)
            : base(exceptionMessage)
        {
        }
    }

    // Structure used for vst effect management in C#
    public class VstEffectListItem
    {
        string _name;
        int _instanceId;
        bool _bypassed;

        public string Name
        { get { return _name; } set { _name = value; } }
        public int InstanceId
        { get { return _instanceId; } set { _instanceId = value; } }
        public bool Bypassed
        {
            // U1 marshals the bool as a single byte across the native boundary.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _bypassed; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { _bypassed = value; }
        }
    };

    // main vGPEngine class
    public partial class VGPEngine : IDisposable
    {
        /// <summary>
        /// A null pointer here means no driver is loaded; Initialized and the ASIO guards test only
        /// this field.
        /// </summary>
        internal unsafe AsioDriver* _asioDriver;
        internal unsafe std.NativeStringVector* _asioDriverList;
        /// <summary>
        /// Managed copy of the driver names, returned as-is by AsioDrivers.
        /// </summary>
        internal string[] _asioDriverNameList;
        internal unsafe AsioChannelManager* _asioChannelManager;
        internal unsafe VstChannelManager* _vstChannelManager;
        internal unsafe ChannelManager* _channelManager;
        internal unsafe VstEffectManager* _vstEffectManager;
        internal string _errorMessage;
        /// <summary>
        /// Holds the last value set through TunerChannel; the getter reads this field and does not
        /// ask the native side.
        /// </summary>
        internal int _tunerChannel;

        //ASIO Interface

        //Function: Stop
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Stop()
        {
            if (_asioDriver == null)
            {
                throw new VGPEngineException("ASIO driver not initialized.");
            }

            // Processing stops first. The driver is then unloaded only if it is loaded and
            // unregistered only if it is registered, so steps that don't apply to the driver's
            // current state are skipped.
            NativeModule.cppStop(_channelManager);

            if (NativeModule.cppIsDriverLoaded(_asioDriver))
                NativeModule.cppUnloadDriver(_asioDriver);
            if (NativeModule.cppIsDriverRegistered(_asioDriver))
                NativeModule.cppUnregisterDriver(_asioDriver);

            // Returns true whenever no exception is thrown.
            return true;
        }

        /// <summary>
        /// A plain null check that never throws, unlike the other ASIO members.
        /// </summary>
        public unsafe bool Initialized
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (_asioDriver != null); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// Performs the same guard that the public ASIO members write out inline.
        /// </summary>
        internal unsafe void AsioCheckInitialized()
        {
            if (_asioDriver == null)
            {
                throw new VGPEngineException("ASIO driver not initialized.");
            }
        }

        //Function: AsioShowControlPanel
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AsioShowControlPanel()
        {
            if (_asioDriver == null)
            {
                throw new VGPEngineException("ASIO driver not initialized.");
            }

            NativeModule.cppDriverShowControlPanel(_asioDriver);
            return true;
        }

        //Function: AsioCheckSampleRate
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AsioCheckSampleRate(double sampleRate)
        {
            if (_asioDriver == null)
            {
                throw new VGPEngineException("ASIO driver not initialized.");
            }
            return NativeModule.cppDriverCheckSampleRate(_asioDriver, sampleRate);
        }

        public unsafe int AsioGetOutputChannelVolume(int channel)
        {
            if (_asioDriver == null)
            {
                throw new VGPEngineException("ASIO driver not initialized.");
            }
            // The guard tests the driver, but the volume is read through the ASIO channel manager.
            return NativeModule.cppDriverGetOutputChannelVolume(_asioChannelManager, channel);
        }

        public unsafe void AsioSetOutputChannelVolume(int channel, int volume)
        {
            if (_asioDriver == null)
            {
                throw new VGPEngineException("ASIO driver not initialized.");
            }
            NativeModule.cppDriverSetOutputChannelVolume(_asioChannelManager, channel, volume);
        }

        //Get list of asio drivers
        public string[] AsioDrivers
        {
            // Returns the array reference itself, not a copy.
            get { return _asioDriverNameList; }
        }

        //Select asio driver from drivers list
        public unsafe string AsioCurrentDriver
        {
            // Write-only property: assigning a name selects that driver through AsioSelectDriver.
            set { AsioSelectDriver(value); }
        }

        //Gets and sets current sample rate
        public unsafe double AsioSampleRate
        {
            get
            {
                if (_asioDriver == null)
                {
                    throw new VGPEngineException("ASIO driver not initialized.");
                }
                return NativeModule.cppDriverGetSampleRate(_asioDriver);
            }
            set
            {
                if (_asioDriver == null)
                {
                    throw new VGPEngineException("ASIO driver not initialized.");
                }
                NativeModule.cppDriverSetSampleRate(_asioDriver, value);
            }
        }

        //Get number of input channel enabled on the driver
        public unsafe int AsioInputChannelCount
        {
            get
            {
                if (_asioDriver == null)
                {
                    throw new VGPEngineException("ASIO driver not initialized.");
                }
                return NativeModule.cppGetInputChannelCount(_asioDriver);
            }
        }

        //Get number of output channel enabled on the driver
        public unsafe int AsioOutputChannelCount
        {
            get
            {
                if (_asioDriver == null)
                {
                    throw new VGPEngineException("ASIO driver not initialized.");
                }
                return NativeModule.cppGetOutputChannelCount(_asioDriver);
            }
        }

        public unsafe int VstAddEffect(int effectStoreId, int channel, int location)
        {
            // The channel is resolved by calling cppGetChannel on the channel manager and then
            // again on that result. The effect is built from effectStoreId using the resolved
            // channel's data blocks and size, and it is then inserted into the same channel at
            // location. The driver is not checked here.
            VstEffectBase* effect = NativeModule.cppGetVstEffect(_vstEffectManager, effectStoreId,
                    NativeModule.cppGetChannelDataBlocks(NativeModule.cppGetChannel(NativeModule.cppGetChannel(_channelManager, channel))),
                    NativeModule.cppGetChannelSize(NativeModule.cppGetChannel(NativeModule.cppGetChannel(_channelManager, channel))));

            return NativeModule.cppVstAddEffect(NativeModule.cppGetChannel(NativeModule.cppGetChannel(_channelManager, channel)), effect, location);
        }

        public unsafe void VstEditEffectClose(int instanceId)
        {
            // FindEffectChannel maps an effect instance id to its channel; when it returns null,
            // nothing is closed.
            Channel* channel = FindEffectChannel(instanceId);

            if (channel != null)
            {
                NativeModule.cppVstCloseEditWindow(NativeModule.cppGetChannel(channel), instanceId);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VstIsEditEffectOpen(int instanceId)
        {
            // Resolves the channel from the instance id and returns whether the native edit window
            // for that effect is open.
            return NativeModule.cppVstEffectIsEditOpen(NativeModule.cppGetChannel(FindEffectChannel(instanceId)), instanceId);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VstBypassEffect(int instanceId, [MarshalAs(UnmanagedType.U1)] bool bypass)
        {
            // Forwards the bypass flag for the effect and returns the native result.
            return NativeModule.cppVstEffectBypass(NativeModule.cppGetChannel(FindEffectChannel(instanceId)), instanceId, bypass);
        }

        /// <summary>
        /// The effect chain configuration as a byte array: the getter builds it and the setter
        /// applies it.
        /// </summary>
        public byte[] VstPatch
        {
            get { return VstGetEffectChannelConfiguration(); }
            set { VstSetEffectChannelConfiguration(value); }
        }

        public unsafe int TunerChannel
        {
            get { return _tunerChannel; }
            set
            {
                // The cached value is stored before the native call, so it holds the new value
                // even if cppSetTuner throws.
                _tunerChannel = value;
                NativeModule.cppSetTuner(_channelManager, value);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposing shuts the engine down: the driver is stopped and the native objects freed.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is not used; ShutDown runs in every case.
            ShutDown();
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose has already released the native objects, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion
    };
}
