// Stand-in for VST effect plug-ins. A plug-in is opened from a .dll file path (other files are not
// plug-ins); its name is the file name without extension; it passes audio through unchanged; its chunk
// is what was last set (empty at first); its editor opens and closes with one fixed size; none is
// remote (bridged to another process).
using System;
using System.IO;

namespace Vst
{
    public class VstPlugin
    {
        public const int EditorWidth = 400;
        public const int EditorHeight = 300;

        private readonly string _name;
        private byte[] _chunk = new byte[0];

        private VstPlugin(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Returns null when the path is not a plug-in file.
        /// </summary>
        public static VstPlugin Open(string path)
        {
            if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase))
                return null;
            return new VstPlugin(Path.GetFileNameWithoutExtension(path));
        }

        public string Name
        {
            get { return _name; }
        }

        public bool IsRemote
        {
            get { return false; }
        }

        public unsafe void Process(IntPtr input, IntPtr output, int frames)
        {
            Buffer.MemoryCopy((void*)input, (void*)output, frames * sizeof(float), frames * sizeof(float));
        }

        public byte[] GetChunk()
        {
            return (byte[])_chunk.Clone();
        }

        public void SetChunk(byte[] chunk)
        {
            _chunk = (byte[])chunk.Clone();
        }

        /// <summary>
        /// Opens the editor in the given parent window (zero: a window of its own).
        /// </summary>
        public void OpenEditor(IntPtr parent, out int width, out int height)
        {
            width = EditorWidth;
            height = EditorHeight;
        }

        public void CloseEditor()
        {
        }

        public void Close()
        {
            CloseEditor();
        }
    }
}
