// Stand-in for the ASIO SDK's host interface and the ASIO drivers behind it (a device). It offers two
// software drivers that differ in channel counts, buffer size and the sample rates they accept. They
// have no clock of their own: Play hands one buffer of input samples to the running driver, runs the
// host's buffer-switch callback and returns what the host wrote to the outputs. Only tests call Play.
using System;
using System.Runtime.InteropServices;

namespace Asio
{
    /// <summary>
    /// Called by the driver when the half given by doubleBufferIndex is ready to be processed.
    /// </summary>
    public delegate void AsioBufferSwitch(int doubleBufferIndex);

    /// <summary>
    /// One channel's buffers. The host names the channel; CreateBuffers fills in the two halves,
    /// each an unmanaged block of 32-bit float samples.
    /// </summary>
    public class AsioBufferInfo
    {
        public bool IsInput;
        public int ChannelNum;
        public IntPtr[] Buffers = new IntPtr[2];
    }

    public class AsioDriver
    {
        private readonly int _inputChannels;
        private readonly int _outputChannels;
        private readonly int _bufferSize;
        private readonly double[] _sampleRates;
        private double _sampleRate;
        private AsioBufferInfo[] _bufferInfos;
        private AsioBufferSwitch _bufferSwitch;
        private int _currentHalf;
        private bool _running;

        internal AsioDriver(int inputChannels, int outputChannels, int bufferSize, params double[] sampleRates)
        {
            _inputChannels = inputChannels;
            _outputChannels = outputChannels;
            _bufferSize = bufferSize;
            _sampleRates = sampleRates;
        }

        public bool Init()
        {
            _sampleRate = _sampleRates[0];
            return true;
        }

        public void Exit()
        {
            Stop();
            DisposeBuffers();
        }

        public void GetChannels(out int inputChannels, out int outputChannels)
        {
            inputChannels = _inputChannels;
            outputChannels = _outputChannels;
        }

        /// <summary>
        /// Latencies in samples: one buffer in, two buffers out.
        /// </summary>
        public void GetLatencies(out int inputLatency, out int outputLatency)
        {
            inputLatency = _bufferSize;
            outputLatency = 2 * _bufferSize;
        }

        public void GetBufferSize(out int minSize, out int maxSize, out int preferredSize, out int granularity)
        {
            minSize = maxSize = preferredSize = _bufferSize;
            granularity = 0;
        }

        public bool CanSampleRate(double sampleRate)
        {
            return Array.IndexOf(_sampleRates, sampleRate) >= 0;
        }

        public double GetSampleRate()
        {
            return _sampleRate;
        }

        public bool SetSampleRate(double sampleRate)
        {
            if (!CanSampleRate(sampleRate))
                return false;
            _sampleRate = sampleRate;
            return true;
        }

        public bool CreateBuffers(AsioBufferInfo[] bufferInfos, int bufferSize, AsioBufferSwitch bufferSwitch)
        {
            if (bufferSize != _bufferSize || _bufferInfos != null)
                return false;
            foreach (AsioBufferInfo info in bufferInfos)
            {
                if (info.ChannelNum < 0 || info.ChannelNum >= (info.IsInput ? _inputChannels : _outputChannels))
                    return false;
            }
            foreach (AsioBufferInfo info in bufferInfos)
            {
                for (int half = 0; half < 2; half++)
                {
                    info.Buffers[half] = Marshal.AllocHGlobal(bufferSize * sizeof(float));
                    Marshal.Copy(new float[bufferSize], 0, info.Buffers[half], bufferSize);
                }
            }
            _bufferInfos = bufferInfos;
            _bufferSwitch = bufferSwitch;
            _currentHalf = 0;
            return true;
        }

        public void DisposeBuffers()
        {
            if (_bufferInfos == null)
                return;
            foreach (AsioBufferInfo info in _bufferInfos)
            {
                for (int half = 0; half < 2; half++)
                {
                    Marshal.FreeHGlobal(info.Buffers[half]);
                    info.Buffers[half] = IntPtr.Zero;
                }
            }
            _bufferInfos = null;
            _bufferSwitch = null;
        }

        public bool Start()
        {
            _running = _bufferInfos != null;
            return _running;
        }

        public void Stop()
        {
            _running = false;
        }

        /// <summary>
        /// The software drivers have no settings to show.
        /// </summary>
        public void ControlPanel()
        {
        }

        /// <summary>
        /// Plays one buffer: input[n] holds the samples of input channel n (missing or short rows are
        /// silence). Returns one row per output channel, silent where the host made no buffer or the
        /// driver is not running.
        /// </summary>
        public float[][] Play(float[][] input)
        {
            float[][] output = new float[_outputChannels][];
            for (int i = 0; i < _outputChannels; i++)
                output[i] = new float[_bufferSize];
            if (!_running)
                return output;

            foreach (AsioBufferInfo info in _bufferInfos)
            {
                if (!info.IsInput)
                    continue;
                float[] samples = new float[_bufferSize];
                if (input != null && info.ChannelNum < input.Length && input[info.ChannelNum] != null)
                    Array.Copy(input[info.ChannelNum], samples, Math.Min(_bufferSize, input[info.ChannelNum].Length));
                Marshal.Copy(samples, 0, info.Buffers[_currentHalf], _bufferSize);
            }
            _bufferSwitch(_currentHalf);
            foreach (AsioBufferInfo info in _bufferInfos)
            {
                if (!info.IsInput)
                    Marshal.Copy(info.Buffers[_currentHalf], output[info.ChannelNum], 0, _bufferSize);
            }
            _currentHalf = 1 - _currentHalf;
            return output;
        }
    }

    /// <summary>
    /// The installed drivers, of which one at a time is loaded.
    /// </summary>
    public static class AsioDrivers
    {
        private static readonly string[] DriverNames = { "VGP Software ASIO 2x2", "VGP Software ASIO 8x8" };
        private static AsioDriver _current;

        /// <summary>
        /// The loaded driver, or null.
        /// </summary>
        public static AsioDriver Current
        {
            get { return _current; }
        }

        public static string[] GetDriverNames()
        {
            return (string[])DriverNames.Clone();
        }

        public static bool LoadDriver(string name)
        {
            RemoveCurrentDriver();
            if (name == DriverNames[0])
                _current = new AsioDriver(2, 2, 256, 44100.0, 48000.0);
            else if (name == DriverNames[1])
                _current = new AsioDriver(8, 8, 512, 44100.0, 48000.0, 88200.0, 96000.0);
            return _current != null;
        }

        public static void RemoveCurrentDriver()
        {
            if (_current != null)
            {
                _current.Exit();
                _current = null;
            }
        }
    }
}
