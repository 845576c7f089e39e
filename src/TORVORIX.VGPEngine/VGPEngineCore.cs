using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;

namespace TORVORIX.VGPEngine
{
    // Construction, driver start and shutdown, effect management, patches and the tuner
    public partial class VGPEngine
    {
        /// <summary>
        /// Chain 0 is "pre" (the amp's input), chain 1 is "fx" (the amp's effects loop).
        /// </summary>
        private const int ChannelCount = 2;

        /// <summary>
        /// Creates the native objects: the driver list, both chains with empty effect lists and the
        /// effect store scanned from the folders. No driver is registered yet.
        /// </summary>
        public unsafe VGPEngine(StringCollection vstEffectPaths)
        {
            _asioDriver = NativeModule.cppNewAsioDriver();
            _asioDriverList = NativeModule.cppGetAsioDriverList();
            _asioDriverNameList = NativeModule.cppGetStrings(_asioDriverList);
            _asioChannelManager = NativeModule.cppNewAsioChannelManager(ChannelCount);
            _vstChannelManager = NativeModule.cppNewVstChannelManager(ChannelCount);
            _channelManager = NativeModule.cppNewChannelManager(_vstChannelManager);
            _vstEffectManager = NativeModule.cppNewVstEffectManager(vstEffectPaths);
            _errorMessage = "";
        }

        //Function: AsioSelectDriver
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AsioSelectDriver(string driverName)
        {
            AsioCheckInitialized();
            if (Array.IndexOf(_asioDriverNameList, driverName) < 0)
            {
                throw new VGPEngineException("Unknown ASIO driver: " + driverName);
            }

            // Any driver registered before is stopped and unregistered first.
            Stop();
            if (!NativeModule.cppRegisterDriver(_asioDriver, driverName))
            {
                throw new VGPEngineException("Unable to load ASIO driver " + driverName + ".");
            }
            return true;
        }

        //Function: Start
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Start(int[][] channelMap)
        {
            AsioCheckInitialized();
            if (!NativeModule.cppIsDriverRegistered(_asioDriver))
            {
                throw new VGPEngineException("No ASIO driver selected.");
            }
            if (NativeModule.cppIsDriverLoaded(_asioDriver))
            {
                throw new VGPEngineException("ASIO driver already started.");
            }
            if (channelMap == null || channelMap.Length != ChannelCount)
            {
                throw new VGPEngineException("The channel map needs one row per chain.");
            }

            // The first number of a row is the ASIO channel the chain reads from and writes to.
            for (int i = 0; i < ChannelCount; i++)
            {
                int asioChannel = channelMap[i][0];
                if (asioChannel < 0 || asioChannel >= AsioInputChannelCount || asioChannel >= AsioOutputChannelCount)
                {
                    throw new VGPEngineException("ASIO channel " + asioChannel + " is not available on this driver.");
                }
            }
            for (int i = 0; i < ChannelCount; i++)
            {
                NativeModule.cppSetAsioChannel(NativeModule.cppGetChannel(_channelManager, i), channelMap[i][0]);
            }

            int bufferSize = NativeModule.cppGetBufferSize(_asioDriver);
            if (bufferSize > NativeModule.MaxBufferSize)
            {
                throw new VGPEngineException("ASIO buffer size of " + bufferSize + " frames is larger than " + NativeModule.MaxBufferSize + ".");
            }
            if (!NativeModule.cppLoadDriver(_asioDriver, _asioChannelManager, _channelManager))
            {
                throw new VGPEngineException("Unable to start the ASIO driver.");
            }
            NativeModule.cppStart(_channelManager);
            return true;
        }

        /// <summary>
        /// Stops the driver, releases every effect (closing open editors) and frees the native
        /// objects. Later calls throw; a second ShutDown does nothing.
        /// </summary>
        public unsafe void ShutDown()
        {
            if (_asioDriver == null)
            {
                return;
            }
            Stop();
            NativeModule.cppDeleteChannelManager(_channelManager);
            NativeModule.cppDeleteVstChannelManager(_vstChannelManager);
            NativeModule.cppDeleteAsioChannelManager(_asioChannelManager);
            NativeModule.cppDeleteVstEffectManager(_vstEffectManager);
            NativeModule.cppDeleteStringVector(_asioDriverList);
            NativeModule.cppDeleteAsioDriver(_asioDriver);
            _channelManager = null;
            _vstChannelManager = null;
            _asioChannelManager = null;
            _vstEffectManager = null;
            _asioDriverList = null;
            _asioDriver = null;
        }

        //Input latency in whole milliseconds
        public int AsioInputLatency
        {
            get { return AsioLatency(true); }
        }

        //Output latency in whole milliseconds
        public int AsioOutputLatency
        {
            get { return AsioLatency(false); }
        }

        private unsafe int AsioLatency(bool input)
        {
            AsioCheckInitialized();
            int inputLatency, outputLatency;
            NativeModule.cppGetLatencies(_asioDriver, out inputLatency, out outputLatency);
            double sampleRate = NativeModule.cppDriverGetSampleRate(_asioDriver);
            return sampleRate > 0.0 ? (int)Math.Round((input ? inputLatency : outputLatency) * 1000.0 / sampleRate) : 0;
        }

        //Names of the effects in the store; the index of a name is its EffectStoreId
        public unsafe string[] VstEffectNames
        {
            get
            {
                AsioCheckInitialized();
                return NativeModule.cppGetVstEffectNames(_vstEffectManager);
            }
        }

        public unsafe void RescanVstFolders(StringCollection vstEffectPaths)
        {
            AsioCheckInitialized();
            NativeModule.cppScanVstFolders(_vstEffectManager, vstEffectPaths);
        }

        private unsafe VstChannel* GetVstChannel(int channel)
        {
            return NativeModule.cppGetChannel(NativeModule.cppGetChannel(_channelManager, channel));
        }

        public unsafe List<VstEffectListItem> VstGetEffectList(int channel)
        {
            AsioCheckInitialized();
            List<VstEffectListItem> effects = new List<VstEffectListItem>();
            VstChannel* vstChannel = GetVstChannel(channel);
            for (int i = 0; vstChannel != null && i < NativeModule.cppVstGetEffectCount(vstChannel); i++)
            {
                VstEffectBase* effect = NativeModule.cppVstGetEffect(vstChannel, i);
                VstEffectListItem item = new VstEffectListItem();
                item.Name = NativeModule.cppVstGetEffectName(effect);
                item.InstanceId = effect->instanceId;
                item.Bypassed = NativeModule.cppVstEffectIsBypassed(effect);
                effects.Add(item);
            }
            return effects;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VstIsEffectRemote(int instanceId)
        {
            return NativeModule.cppVstEffectIsRemote(NativeModule.cppGetChannel(FindEffectChannel(instanceId)), instanceId);
        }

        /// <summary>
        /// Opens the effect's editor in the window hwnd (0: a window of its own) and returns its size.
        /// </summary>
        public unsafe System.Windows.Size VstEditEffect(int hwnd, int instanceId)
        {
            int width, height;
            if (!NativeModule.cppVstEditEffect(NativeModule.cppGetChannel(FindEffectChannel(instanceId)), instanceId, hwnd, out width, out height))
            {
                throw new VGPEngineException("No effect with instance id " + instanceId + ".");
            }
            return new System.Windows.Size(width, height);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VstDeleteEffect(int instanceId)
        {
            return NativeModule.cppVstDeleteEffect(NativeModule.cppGetChannel(FindEffectChannel(instanceId)), instanceId);
        }

        /// <summary>
        /// Moves the effect before the effect at location as the chain's list showed it (past the
        /// end: last). Within one chain a move down lands before that target.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool VstMoveEffect(int instanceId, int channel, int location)
        {
            Channel* source = FindEffectChannel(instanceId);
            VstChannel* target = GetVstChannel(channel);
            if (source == null || target == null)
            {
                return false;
            }
            VstChannel* from = NativeModule.cppGetChannel(source);
            if (from == target && NativeModule.cppVstFindEffect(from, instanceId) < location)
            {
                location--;
            }
            NativeModule.cppVstAddEffect(target, NativeModule.cppVstRemoveEffect(from, instanceId), location);
            return true;
        }

        // -1 while there is no clear pitch, else the note, C = 0
        public unsafe int TunerNote
        {
            get
            {
                AsioCheckInitialized();
                return NativeModule.cppGetTunerNote(_channelManager);
            }
        }

        // 0 to 16: 8 is in tune, lower is flat, higher is sharp
        public unsafe int TunerNoteTuning
        {
            get
            {
                AsioCheckInitialized();
                return NativeModule.cppGetTunerNoteTuning(_channelManager);
            }
        }

        internal unsafe Channel* FindEffectChannel(int instanceId)
        {
            AsioCheckInitialized();
            for (int i = 0; i < ChannelCount; i++)
            {
                Channel* channel = NativeModule.cppGetChannel(_channelManager, i);
                if (NativeModule.cppVstFindEffect(NativeModule.cppGetChannel(channel), instanceId) >= 0)
                {
                    return channel;
                }
            }
            return null;
        }

        /// <summary>
        /// The patch: chain count, then per chain its effect count and per effect the name, bypassed,
        /// and the plug-in's chunk with its length.
        /// </summary>
        internal unsafe byte[] VstGetEffectChannelConfiguration()
        {
            AsioCheckInitialized();
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(ChannelCount);
            for (int c = 0; c < ChannelCount; c++)
            {
                VstChannel* vstChannel = GetVstChannel(c);
                writer.Write(NativeModule.cppVstGetEffectCount(vstChannel));
                for (int i = 0; i < NativeModule.cppVstGetEffectCount(vstChannel); i++)
                {
                    VstEffectBase* effect = NativeModule.cppVstGetEffect(vstChannel, i);
                    byte[] chunk = NativeModule.cppVstGetChunk(effect);
                    writer.Write(NativeModule.cppVstGetEffectName(effect));
                    writer.Write(NativeModule.cppVstEffectIsBypassed(effect));
                    writer.Write(chunk.Length);
                    writer.Write(chunk);
                }
            }
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Empties both chains (closing open editors) and rebuilds them by name from the store. Names
        /// the store lacks are skipped and listed in ErrorMessage.
        /// </summary>
        internal unsafe void VstSetEffectChannelConfiguration(byte[] patch)
        {
            AsioCheckInitialized();
            for (int c = 0; c < ChannelCount; c++)
            {
                NativeModule.cppVstClearChannel(GetVstChannel(c));
            }

            List<string> missing = new List<string>();
            if (patch != null && patch.Length > 0)
            {
                string[] storeNames = NativeModule.cppGetVstEffectNames(_vstEffectManager);
                BinaryReader reader = new BinaryReader(new MemoryStream(patch));
                int channels = reader.ReadInt32();
                for (int c = 0; c < channels; c++)
                {
                    VstChannel* vstChannel = GetVstChannel(c);
                    int effects = reader.ReadInt32();
                    for (int i = 0; i < effects; i++)
                    {
                        string name = reader.ReadString();
                        bool bypassed = reader.ReadBoolean();
                        byte[] chunk = reader.ReadBytes(reader.ReadInt32());
                        VstEffectBase* effect = vstChannel == null ? null : NativeModule.cppGetVstEffect(_vstEffectManager,
                            Array.IndexOf(storeNames, name), NativeModule.cppGetChannelDataBlocks(vstChannel), NativeModule.cppGetChannelSize(vstChannel));
                        if (effect == null)
                        {
                            missing.Add(name);
                            continue;
                        }
                        NativeModule.cppVstSetChunk(effect, chunk);
                        int instanceId = NativeModule.cppVstAddEffect(vstChannel, effect, NativeModule.cppVstGetEffectCount(vstChannel));
                        NativeModule.cppVstEffectBypass(vstChannel, instanceId, bypassed);
                    }
                }
            }
            _errorMessage = missing.Count == 0 ? "" : "Effects not found: " + string.Join(", ", missing.ToArray());
        }
    }
}
