using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using TORVORIX.VGPEngine;

namespace VGP_UI
{
    /// <summary>
    /// The effects of the engine's store as a table of Name, Category and EffectStoreId. The
    /// categories the user gave are kept by effect name in an XML file between runs.
    /// </summary>
    public class VstEffectList
    {
        private readonly VGPEngine _vgpEngine;
        private readonly string _fileName;

        public DataSet VstEffectDataSet { get; private set; }

        public VstEffectList(VGPEngine vgpEngine, string fileName)
        {
            _vgpEngine = vgpEngine;
            _fileName = fileName;
            LoadVstEffectInfo();
        }

        /// <summary>
        /// Rebuilds the table from the store and takes each effect's category from the file.
        /// </summary>
        public void LoadVstEffectInfo()
        {
            Dictionary<string, object> categories = new Dictionary<string, object>();
            if (File.Exists(_fileName))
            {
                DataSet saved = new DataSet();
                saved.ReadXml(_fileName);
                if (saved.Tables.Count > 0 && saved.Tables[0].Columns.Contains("Name") && saved.Tables[0].Columns.Contains("Category"))
                {
                    foreach (DataRow row in saved.Tables[0].Rows)
                    {
                        categories[row["Name"].ToString()] = row["Category"];
                    }
                }
            }

            DataTable table = new DataTable("VstEffect");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Category", typeof(string));
            table.Columns.Add("EffectStoreId", typeof(int));
            string[] names = _vgpEngine.VstEffectNames;
            for (int i = 0; i < names.Length; i++)
            {
                object category;
                categories.TryGetValue(names[i], out category);
                table.Rows.Add(names[i], category ?? DBNull.Value, i);
            }
            VstEffectDataSet = new DataSet("VstEffectInfo");
            VstEffectDataSet.Tables.Add(table);
        }

        public void SaveVstEffectInfo()
        {
            VstEffectDataSet.WriteXml(_fileName, XmlWriteMode.WriteSchema);
        }
    }
}
