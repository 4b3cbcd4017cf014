namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// The class is responsible to loade the dll dependent on the
    /// arcitechture of the process.
    /// </summary>
    internal class DllLoaderZrsConnCli
    {
        /// <summary>
        /// The handle of the Library. It’ll only be populated if the LoadLibrary call was a success.
        /// </summary>
        private static System.IntPtr hLibrary = System.IntPtr.Zero;

        /// <summary>
        /// The lock is needed to prevent multiple access
        /// </summary>
        private static object LockForLibLoad = new object();

        /// <summary>
        /// The importet DLL function
        /// </summary>
        /// <param name="lpFileName"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibrary",
            CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern System.IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Loads the Library dependent on the arcitechture
        /// </summary>
        public DllLoaderZrsConnCli()
        {
            // Checked outside the lock so the lock is not taken once the library is loaded; the
            // check inside the lock stops a second load.
            if (hLibrary == System.IntPtr.Zero)
            {
                lock (LockForLibLoad)
                {
                    // check if the hLibrary is still not set: another thread 
                    // could have loaded the library and set hLibrary before we entered the 
                    // lock in this thread
                    if (hLibrary == System.IntPtr.Zero)
                    {
                        // LoadLibrary returns zero on failure, so hLibrary stays unset and the
                        // next construction tries again.
                        hLibrary = LoadLibrary(GetDllFolder() + "zrsConnCli.dll");
                    }
                }
            }
        }

        /// <summary>
        /// Gets the base Directory.
        /// </summary>
        /// <returns>base directory</returns>
        private string GetBaseDirectoryAppBinPath()
        {
            // Unescaping EscapedCodeBase through Uri.LocalPath gives a file path with characters
            // such as spaces restored.
            return System.IO.Path.GetDirectoryName(new System.Uri(System.Reflection.Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);
        }

        /// <summary>
        /// In addition to the base folder, 64-bit processes need a "x64" subfolder and
        /// 32-bit processes a "x86" subfolder.
        /// </summary>
        /// <returns>Subfolder Name</returns>
        private string GetSubBinPathDependingOnBitness()
        {
            if (System.Environment.Is64BitProcess)
            {
                // The trailing backslash is needed because the file name is appended by plain
                // concatenation, giving <base>\x64\zrsConnCli.dll.
                return "x64\\";
            }
            else
            {
                return "x86\\";
            }
        }

        /// <summary>
        /// Gets the dll folder dependent on the base folder and the error corrections.
        /// </summary>
        /// <returns></returns>
        private string GetDllFolder()
        {
            // The native DLL must match the process bitness.
            return System.IO.Path.Combine(GetBaseDirectoryAppBinPath(), GetSubBinPathDependingOnBitness());
        }

    }
}
