#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace UpdateXmlFiles {
    /// <summary>
    /// Calls the native signature library's two exports. While the library is not loaded, both
    /// checking and signing answer false.
    /// </summary>
    internal class FileSignatureLibWrapper {
        private static FileSignatureLibWrapper instance;
        private bool loaded;

        [DllImport("RialtoFileSignature.dll", EntryPoint = "CheckFile", CharSet = CharSet.Ansi)]
        private static extern int nativeCheckFile(string path);

        [DllImport("RialtoFileSignature.dll", EntryPoint = "SignFile", CharSet = CharSet.Ansi)]
        private static extern int nativeSignFile(string src, string dst);

        public static FileSignatureLibWrapper getInstance()
        {
            if (instance == null) {
                instance = new FileSignatureLibWrapper();
            }
            return instance;
        }

        /// <summary>
        /// The imports are bound to the name xmlFile passes; linking them all tells whether that
        /// library and its exports can be found.
        /// </summary>
        public bool LoadLibrary(string libraryname)
        {
            try {
                Marshal.PrelinkAll(typeof(FileSignatureLibWrapper));
                loaded = true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) {
                loaded = false;
            }
            return loaded;
        }

        public bool IsLoaded()
        {
            return loaded;
        }

        public bool CheckFile(string path)
        {
            return loaded && nativeCheckFile(path) != 0;
        }

        public bool SignFile(string src, string dst)
        {
            return loaded && nativeSignFile(src, dst) != 0;
        }
    }
}
