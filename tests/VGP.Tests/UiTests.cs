/*
 * Tests the patch list and the effect table of the user interface layer, each against files in a
 * fresh temporary folder deleted afterwards. A list of three named patches is saved and loaded
 * back, loaded from a missing or truncated file, and deep-copied and then edited. The effect table
 * is built from an engine scanning the folder. A category edited in it is saved to an info file
 * and read back into a new table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using TORVORIX.VGPEngine;
using VGP_UI;
using Xunit;

namespace VGP.Tests
{
    public class UiTests : IDisposable
    {
        private readonly string _folder;

        public UiTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "vgp-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Each configuration is the name's first letter and length, e.g. "Clean" gives {67, 5}, so
        /// the three patches differ. The load test expects locations 0, 1, 2 after
        /// ResequenceLocations. IsDirty is set so the tests can see Save clear it and DeepCopy
        /// carry it.
        /// </summary>
        private static PatchList ThreePatches()
        {
            PatchList patchList = new PatchList();
            foreach (string name in new[] { "Clean", "Crunch", "Lead" })
            {
                PatchListItem item = new PatchListItem();
                item.Name = name;
                item.PatchConfiguration = new byte[] { (byte)name[0], (byte)name.Length };
                patchList.Add(item);
            }
            patchList.ResequenceLocations();
            patchList.IsDirty = true;
            return patchList;
        }

        [Fact]
        public void A_saved_patch_list_loads_back_whole()
        {
            string file = Path.Combine(_folder, "VGP.patches");
            PatchList saved = ThreePatches();
            saved.Save(file);
            Assert.False(saved.IsDirty);

            PatchList loaded = PatchList.Load(file);
            Assert.True(loaded.Loaded);
            Assert.False(loaded.IsDirty);
            Assert.Equal(new[] { "Clean", "Crunch", "Lead" }, loaded.Select(p => p.Name));
            Assert.Equal(new[] { 0, 1, 2 }, loaded.Select(p => p.Location));
            // Configurations come back byte for byte.
            Assert.Equal(saved[2].PatchConfiguration, loaded[2].PatchConfiguration);
        }

        [Fact]
        public void A_missing_or_broken_patch_list_does_not_load()
        {
            string broken = Path.Combine(_folder, "broken.patches");
            // Truncated XML; both this file and a missing one make Load return null rather than
            // throw.
            File.WriteAllText(broken, "<ArrayOfPatchListItem><PatchListItem>");
            Assert.Null(PatchList.Load(broken));
            Assert.Null(PatchList.Load(Path.Combine(_folder, "missing.patches")));
        }

        [Fact]
        public void Editing_a_deep_copy_leaves_the_original()
        {
            PatchList original = ThreePatches();
            PatchList copy = original.DeepCopy();
            // The copy keeps the original's dirty flag.
            Assert.True(copy.IsDirty);

            // Renaming, removing and resequencing in the copy must leave the original's names and
            // locations unchanged, so the items are copied rather than shared.
            copy[0].Name = "Renamed";
            copy.RemoveAt(1);
            copy.ResequenceLocations();
            Assert.Equal(new[] { "Clean", "Crunch", "Lead" }, original.Select(p => p.Name));
            Assert.Equal(2, original[2].Location);
        }

        [Fact]
        public void The_effect_table_lists_the_store_and_keeps_categories()
        {
            File.WriteAllText(Path.Combine(_folder, "Delay.dll"), "");
            File.WriteAllText(Path.Combine(_folder, "Wah.dll"), "");
            string infoFile = Path.Combine(_folder, "VstInfo.config");
            // The engine scans only this folder; leaving the using block disposes it before
            // Dispose deletes the folder.
            using (VGPEngine engine = new VGPEngine(EngineTests.Paths(_folder)))
            {
                VstEffectList effectList = new VstEffectList(engine, infoFile);
                DataTable table = effectList.VstEffectDataSet.Tables[0];
                Assert.Equal(new[] { "Delay", "Wah" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
                // EffectStoreId is the effect's index in the engine's store; Wah is second of
                // Delay and Wah, so it is 1.
                Assert.Equal(1, table.Rows[1]["EffectStoreId"]);

                // The category set here is written to the info file by SaveVstEffectInfo. It must
                // come back on Wah in a list built anew from that file.
                table.Rows[1]["Category"] = "Filter";
                effectList.SaveVstEffectInfo();
                VstEffectList reloaded = new VstEffectList(engine, infoFile);
                DataRow[] filters = reloaded.VstEffectDataSet.Tables[0].Select("Category='Filter'");
                Assert.Equal("Wah", Assert.Single(filters)["Name"]);
            }
        }
    }
}
