/*
 * Drives VGPEngine end to end against the plug-in and ASIO driver layers. Each test gets a fresh
 * temporary folder holding three empty .dll files, one of them in a subfolder, plus a text file.
 * It also gets an engine scanning that folder and one that does not exist. Audio is reached
 * through the static Asio.AsioDrivers.Current, whose Play takes input buffers and returns the
 * engine's output; because that slot is one static shared by all tests, parallel test runs are
 * turned off for the assembly. Dispose frees the engine before deleting the folder.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using TORVORIX.VGPEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VGP.Tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Name of the driver with two inputs and two outputs; the tests rely on it rejecting 96000
        /// Hz.
        /// </summary>
        private const string SmallDriver = "VGP Software ASIO 2x2";
        private readonly string _folder;
        private readonly VGPEngine _engine;

        public EngineTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "vgp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            foreach (string file in new[] { "Delay.dll", "Chorus.dll", "sub/Wah.dll", "readme.txt" })
                File.WriteAllText(Path.Combine(_folder, file), "");
            // The second folder does not exist; the engine must accept it and still list the
            // effects of the first.
            _engine = new VGPEngine(Paths(_folder, Path.Combine(_folder, "missing")));
        }

        public void Dispose()
        {
            // Calls_after_disposing_throw has already disposed the engine by this point, so a
            // second Dispose must not throw.
            _engine.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Internal and static because UiTests builds its engine's folder list with it too.
        /// </summary>
        internal static StringCollection Paths(params string[] paths)
        {
            StringCollection collection = new StringCollection();
            collection.AddRange(paths);
            return collection;
        }

        /// <summary>
        /// Finds the effect by its index in the engine's name list and returns the id that move,
        /// bypass, delete and edit calls take. Location 99 is past the end of every chain used
        /// here, so by default the effect is appended.
        /// </summary>
        private int Add(string name, int channel, int location = 99)
        {
            return _engine.VstAddEffect(Array.IndexOf(_engine.VstEffectNames, name), channel, location);
        }

        /// <summary>
        /// Comma-joins a chain's effect names in chain order, e.g. Wah, Chorus then Delay gives
        /// "Wah,Chorus,Delay", so one assertion checks both contents and order.
        /// </summary>
        private string Names(int channel)
        {
            return string.Join(",", _engine.VstGetEffectList(channel).Select(e => e.Name));
        }

        private void StartSmallDriver(double sampleRate = 44100.0)
        {
            _engine.AsioCurrentDriver = SmallDriver;
            _engine.AsioSampleRate = sampleRate;
            // Each inner array lists channel numbers, here 0 for the first and 1 for the second;
            // this driver has only 0 and 1.
            _engine.Start(new[] { new[] { 0 }, new[] { 1 } });
        }

        /// <summary>
        /// Offset is the index of the buffer's first frame within the whole tone, so buffers made
        /// with offsets 0, 256, 512 join without a jump in phase. The 0.5 amplitude keeps samples
        /// well inside ±1.
        /// </summary>
        private static float[] Tone(double frequency, double sampleRate, int offset, int frames)
        {
            float[] samples = new float[frames];
            for (int i = 0; i < frames; i++)
                samples[i] = (float)(0.5 * Math.Sin(2.0 * Math.PI * frequency * (offset + i) / sampleRate));
            return samples;
        }

        [Fact]
        public void Drivers_are_listed_and_one_starts_at_a_rate_it_accepts()
        {
            Assert.Equal(2, _engine.AsioDrivers.Length);
            _engine.AsioCurrentDriver = _engine.AsioDrivers[1];
            Assert.Equal(8, _engine.AsioInputChannelCount);
            Assert.True(_engine.AsioCheckSampleRate(96000.0));

            _engine.AsioCurrentDriver = SmallDriver;
            Assert.Equal(2, _engine.AsioInputChannelCount);
            Assert.Equal(2, _engine.AsioOutputChannelCount);
            Assert.False(_engine.AsioCheckSampleRate(96000.0));
            // A rate the driver rejects is ignored, so the rate stays at 44100.
            _engine.AsioSampleRate = 96000.0;
            Assert.Equal(44100.0, _engine.AsioSampleRate);
            _engine.AsioSampleRate = 48000.0;
            Assert.Equal(48000.0, _engine.AsioSampleRate);
            Assert.Equal(5, _engine.AsioInputLatency);
            Assert.Equal(11, _engine.AsioOutputLatency);
            Assert.True(_engine.Start(new[] { new[] { 0 }, new[] { 1 } }));
            // Once started, the driver is the current one and Play returns output.
            Assert.NotNull(Asio.AsioDrivers.Current.Play(new float[2][]));
        }

        [Fact]
        public void Driver_errors_throw()
        {
            Assert.Throws<VGPEngineException>(() => _engine.AsioCurrentDriver = "No Such Driver");
            // Starting before any driver is chosen fails too.
            Assert.Throws<VGPEngineException>(() => _engine.Start(new[] { new[] { 0 }, new[] { 1 } }));
            _engine.AsioCurrentDriver = SmallDriver;
            // Channel 2 does not exist on the two-channel driver, and the message must name it.
            VGPEngineException e = Assert.Throws<VGPEngineException>(() => _engine.Start(new[] { new[] { 0 }, new[] { 2 } }));
            Assert.Contains("2", e.Message);
        }

        [Fact]
        public void Effects_are_added_moved_bypassed_and_deleted()
        {
            // Names come in name order from the folder and its subfolder; readme.txt is not a
            // plug-in and is left out.
            Assert.Equal(new[] { "Chorus", "Delay", "Wah" }, _engine.VstEffectNames);
            int chorus = Add("Chorus", 0);
            int delay = Add("Delay", 0);
            // Location 0 puts Wah at the front of chain 0.
            int wah = Add("Wah", 0, 0);
            Add("Delay", 1);
            Assert.Equal("Wah,Chorus,Delay", Names(0));

            // A move down within a chain lands before the target the list showed.
            _engine.VstMoveEffect(wah, 0, 2);
            Assert.Equal("Chorus,Wah,Delay", Names(0));
            // Target 0 moves Delay to the front.
            _engine.VstMoveEffect(delay, 0, 0);
            Assert.Equal("Delay,Chorus,Wah", Names(0));
            // Moving to channel 1, location 0, takes Chorus out of chain 0 and puts it before the
            // Delay already in chain 1.
            _engine.VstMoveEffect(chorus, 1, 0);
            Assert.Equal("Delay,Wah", Names(0));
            Assert.Equal("Chorus,Delay", Names(1));

            Assert.True(_engine.VstBypassEffect(chorus, true));
            Assert.True(_engine.VstGetEffectList(1)[0].Bypassed);
            Assert.True(_engine.VstDeleteEffect(wah));
            Assert.Equal("Delay", Names(0));
            // Deleting an id that is already gone returns false rather than throwing.
            Assert.False(_engine.VstDeleteEffect(wah));
        }

        [Fact]
        public void Rescan_finds_an_effect_added_since()
        {
            // The new file is not listed until RescanVstFolders runs.
            File.WriteAllText(Path.Combine(_folder, "sub", "Fuzz.dll"), "");
            Assert.DoesNotContain("Fuzz", _engine.VstEffectNames);
            _engine.RescanVstFolders(Paths(_folder));
            Assert.Contains("Fuzz", _engine.VstEffectNames);
        }

        [Fact]
        public void A_patch_restores_both_chains()
        {
            Add("Wah", 0);
            int chorus = Add("Chorus", 0);
            Add("Delay", 1);
            _engine.VstBypassEffect(chorus, true);
            byte[] patch = _engine.VstPatch;
            // Reading the patch twice gives equal bytes, so patches can be compared byte for byte.
            Assert.Equal(patch, _engine.VstPatch);

            // Null clears both chains.
            _engine.VstPatch = null;
            Assert.Equal("", Names(0) + Names(1));
            _engine.VstPatch = patch;
            Assert.Equal("Wah,Chorus", Names(0));
            Assert.Equal("Delay", Names(1));
            Assert.True(_engine.VstGetEffectList(0)[1].Bypassed);
            // Reloading gives back the same bytes and leaves no error message.
            Assert.Equal(patch, _engine.VstPatch);
            Assert.Equal("", _engine.ErrorMessage);
        }

        [Fact]
        public void A_patch_naming_a_missing_effect_loads_the_rest()
        {
            Add("Wah", 0);
            Add("Delay", 1);
            byte[] patch = _engine.VstPatch;
            // Deleting Wah's file and rescanning drops Wah from the store while the patch still
            // names it.
            File.Delete(Path.Combine(_folder, "sub", "Wah.dll"));
            _engine.RescanVstFolders(Paths(_folder));

            // The patch loads what it can: chain 1 gets Delay, chain 0 stays empty, and
            // ErrorMessage names Wah.
            _engine.VstPatch = patch;
            Assert.Equal("", Names(0));
            Assert.Equal("Delay", Names(1));
            Assert.Contains("Wah", _engine.ErrorMessage);
        }

        [Fact]
        public void A_buffer_comes_out_at_the_chain_volume()
        {
            StartSmallDriver();
            Add("Delay", 1);
            _engine.VstBypassEffect(Add("Wah", 1), true);
            // Output channel 0 at volume 50 halves its samples, so 0.5 in gives 0.25 out. Output 1
            // keeps 0.5, since Delay and the bypassed Wah leave the samples as they are.
            _engine.AsioSetOutputChannelVolume(0, 50);
            float[] input = Enumerable.Repeat(0.5f, 256).ToArray();

            float[][] output = Asio.AsioDrivers.Current.Play(new[] { input, input });
            Assert.All(output[0], s => Assert.Equal(0.25f, s));
            Assert.All(output[1], s => Assert.Equal(0.5f, s));
        }

        /// <summary>
        /// Note 9 with tuning 8 is 440 Hz on pitch. 446 Hz is about 23.4 cents sharp and must read
        /// 9 to 16; 434 Hz is about 23.8 cents flat and must read 0 to 7. A frequency of 0 makes
        /// silence, which yields note -1 and the middle tuning 8.
        /// </summary>
        [Theory]
        [InlineData(440.0, 9, 8, 8)]
        [InlineData(446.0, 9, 9, 16)]
        [InlineData(434.0, 9, 0, 7)]
        [InlineData(0.0, -1, 8, 8)]
        public void The_tuner_names_the_note_and_how_far_off_it_is(double frequency, int note, int lowestTuning, int highestTuning)
        {
            StartSmallDriver();
            _engine.TunerChannel = 0;
            // Sixteen buffers of 256 frames feed 4096 frames of one continuous tone into input 0,
            // the tuner channel.
            for (int offset = 0; offset < 4096; offset += 256)
                Asio.AsioDrivers.Current.Play(new[] { Tone(frequency, 44100.0, offset, 256) });

            Assert.Equal(note, _engine.TunerNote);
            Assert.InRange(_engine.TunerNoteTuning, lowestTuning, highestTuning);
        }

        [Fact]
        public void The_editor_opens_with_a_size_and_closes()
        {
            int wah = Add("Wah", 0);
            Assert.False(_engine.VstIsEffectRemote(wah));
            // Only that the editor size is positive is checked.
            System.Windows.Size size = _engine.VstEditEffect(0, wah);
            Assert.True(size.Width > 0 && size.Height > 0);
            Assert.True(_engine.VstIsEditEffectOpen(wah));
            _engine.VstEditEffectClose(wah);
            Assert.False(_engine.VstIsEditEffectOpen(wah));
        }

        [Fact]
        public void Calls_after_disposing_throw()
        {
            StartSmallDriver();
            Add("Wah", 0);
            _engine.Dispose();

            // Dispose releases the driver, so none is current afterwards.
            Assert.Null(Asio.AsioDrivers.Current);
            // Property reads and method calls alike throw once the engine is disposed.
            Assert.Throws<VGPEngineException>(() => _engine.AsioSampleRate);
            Assert.Throws<VGPEngineException>(() => _engine.VstPatch);
            Assert.Throws<VGPEngineException>(() => _engine.VstGetEffectList(0));
            Assert.Throws<VGPEngineException>(() => _engine.Stop());
        }
    }
}
