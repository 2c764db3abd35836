/*
 * Wraps a native image library for counting, loading, saving and freeing image pages. Each API
 * method picks the 64-bit or 32-bit DLL build from the current process's bitness and forwards its
 * arguments unchanged. X64 and X32 declare the same five entry points and differ only in the DLL
 * name. A page loaded by image_load_file comes back as a DIB handle, which image_save_file can
 * write and image_dib_free releases.
 */
using System;
using System.Runtime.InteropServices;

namespace anImageLibSDTFS
{
    class API
    {
        public static int image_error_decode(int nErrorExtended)
        {
            // Is64BitProcess reflects the running process, not the OS, so a 32-bit process on
            // 64-bit Windows uses anImageLib32.dll. P/Invoke loads a DLL only on its first call,
            // so the other build is never loaded.
            if (Environment.Is64BitProcess)
                return X64.ani_image_error_decode(nErrorExtended);
            else
                return X32.ani_image_error_decode(nErrorExtended);
        }

        public static int image_page_count_file(string sFile)
        {
            if(Environment.Is64BitProcess)
                return X64.ani_image_page_count_file(sFile);
            else
                return X32.ani_image_page_count_file(sFile);
        }

        /// <summary>
        /// The native call fills hOutDIB through the ref. That same handle is later passed to
        /// image_save_file and then to image_dib_free.
        /// </summary>
        public static int image_load_file(string sInFile, int nInPageIndex, ref IntPtr hOutDIB)
        {
            if (Environment.Is64BitProcess)
                return X64.ani_image_load_file(sInFile, nInPageIndex, ref hOutDIB);
            else
                return X32.ani_image_load_file(sInFile, nInPageIndex, ref hOutDIB);
        }

        public static int image_dib_free(IntPtr hDIB)
        {
            if (Environment.Is64BitProcess)
                return X64.ani_image_dib_free(hDIB);
            else
                return X32.ani_image_dib_free(hDIB);
        }

        /// <summary>
        /// nOutPageAppend, nJLF and nJCF are not checked here; only the native library interprets
        /// them.
        /// </summary>
        public static int image_save_file(IntPtr hInDIB, string sOutFile, string sOutImageFormat, int nOutPageAppend, int nJLF, int nJCF)
        {
            if (Environment.Is64BitProcess)
                return X64.ani_image_save_file(hInDIB, sOutFile, sOutImageFormat, nOutPageAppend, nJLF, nJCF);
            else
                return X32.ani_image_save_file(hInDIB, sOutFile, sOutImageFormat, nOutPageAppend, nJLF, nJCF);
        }
    }


    /// <summary>
    /// X64 and X32 must keep identical method signatures, because API calls the same names on both
    /// with the same arguments.
    /// </summary>
    class X64
    {
        /// <summary>
        /// No CharSet is given, so string parameters are marshalled with the default ANSI
        /// conversion.
        /// </summary>
        [DllImport("anImageLib64.dll", EntryPoint = "ani_image_error_decode")]
        public static extern int ani_image_error_decode(int nErrorExtended);

        [DllImport("anImageLib64.dll", EntryPoint = "ani_image_page_count_file")]
        public static extern int ani_image_page_count_file(string sFile);

        [DllImport("anImageLib64.dll", EntryPoint = "ani_image_save_file")]
        public static extern int ani_image_save_file(IntPtr hInDIB, string sOutFile, string sOutImageFormat, int nOutPageAppend, int nJLF, int nJCF);

        [DllImport("anImageLib64.dll", EntryPoint = "ani_image_load_file")]
        public static extern int ani_image_load_file(string sInFile, int nInPageIndex, ref IntPtr hOutDIB);

        [DllImport("anImageLib64.dll", EntryPoint = "ani_image_dib_free")]
        public static extern int ani_image_dib_free(IntPtr hOutDIB);
    }
    

    class X32
    {
        /// <summary>
        /// No CallingConvention is given, so the default Winapi convention applies. For this 32-bit
        /// build that is stdcall, which the native exports must match.
        /// </summary>
        [DllImport("anImageLib32.dll", EntryPoint = "ani_image_error_decode")]
        public static extern int ani_image_error_decode(int nErrorExtended);

        [DllImport("anImageLib32.dll", EntryPoint = "ani_image_page_count_file")]
        public static extern int ani_image_page_count_file(string sFile);

        [DllImport("anImageLib32.dll", EntryPoint = "ani_image_save_file")]
        public static extern int ani_image_save_file(IntPtr hInDIB, string sOutFile, string sOutImageFormat, int nOutPageAppend, int nJLF, int nJCF);

        [DllImport("anImageLib32.dll", EntryPoint = "ani_image_load_file")]
        public static extern int ani_image_load_file(string sInFile, int nInPageIndex, ref IntPtr hOutDIB);

        [DllImport("anImageLib32.dll", EntryPoint = "ani_image_dib_free")]
        public static extern int ani_image_dib_free(IntPtr hOutDIB);
    }
}
