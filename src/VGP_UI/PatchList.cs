using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace VGP_UI
{
    /// <summary>
    /// One named patch: the engine's effect configuration of both chains and its place in the list.
    /// </summary>
    public class PatchListItem
    {
        public string Name { get; set; }
        public int Location { get; set; }
        public byte[] PatchConfiguration { get; set; }
    }

    /// <summary>
    /// The patches in order, as stored in a patch list file (*.patches). Banks of PatchesPerBank
    /// patches are switched from the footpedal.
    /// </summary>
    public class PatchList : ObservableCollection<PatchListItem>
    {
        /// <summary>
        /// True once the list was read from or written to a file.
        /// </summary>
        [XmlIgnore]
        public bool Loaded { get; set; }

        /// <summary>
        /// True while the list has changes that are not saved.
        /// </summary>
        [XmlIgnore]
        public bool IsDirty { get; set; }

        [XmlIgnore]
        public int PatchesPerBank
        {
            get { return 4; }
        }

        /// <summary>
        /// Reads a patch list file; null when it cannot be read.
        /// </summary>
        public static PatchList Load(string fileName)
        {
            try
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(fileName, readerSettings))
                {
                    PatchList patchList = (PatchList)new XmlSerializer(typeof(PatchList)).Deserialize(reader);
                    patchList.Loaded = true;
                    patchList.IsDirty = false;
                    return patchList;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is XmlException)
            {
                return null;
            }
        }

        public void Save(string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new XmlSerializer(typeof(PatchList)).Serialize(writer, this);
            }
            Loaded = true;
            IsDirty = false;
        }

        /// <summary>
        /// Numbers the patches by their place in the list.
        /// </summary>
        public void ResequenceLocations()
        {
            for (int i = 0; i < Count; i++)
            {
                this[i].Location = i;
            }
        }

        /// <summary>
        /// A list of new items, so that renaming, moving or removing patches in it leaves this list
        /// as it is.
        /// </summary>
        public PatchList DeepCopy()
        {
            PatchList copy = new PatchList();
            foreach (PatchListItem item in this)
            {
                PatchListItem newItem = new PatchListItem();
                newItem.Name = item.Name;
                newItem.Location = item.Location;
                newItem.PatchConfiguration = item.PatchConfiguration;
                copy.Add(newItem);
            }
            copy.Loaded = Loaded;
            copy.IsDirty = IsDirty;
            return copy;
        }
    }
}
