/*
 * Loads a PKCS#11 module at run time and copies the function table that its C_GetFunctionList
 * returns into nativeFunc. Win32 and WinCE platforms use LoadLibrary and GetProcAddress; every
 * other platform uses dlopen and dlsym. The optional extension exports are bound to delegates in
 * extraFunc only when the library has them. libHandle, libFileName, nativeFunc and extraFunc make
 * up the loaded state: LoadPKCS11 sets them together, and UnloadPKCS11 (also run by the finalizer)
 * clears them together. The path and version queries use the handle of the loaded module to find
 * its file and parse that file's version resource.
 */
using System;
using System.Runtime.InteropServices;

namespace PKCS11Wrapper
{
    public class Pkcs11NativeWrapper
    {
        /// <summary>
        /// Mirrors the Windows VS_FIXEDFILEINFO layout of thirteen 32-bit fields. It is filled by
        /// Marshal.PtrToStructure from the pointer that VerQueryValueW returns, so the order and
        /// count of the fields must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FIXEDFILEINFO {
            public uint dwSignature;
            public uint dwStrucVersion;
            /// <summary>
            /// Each version half packs two 16-bit numbers, high word first. A dwFileVersionMS of
            /// 0x00020005 with a dwFileVersionLS of 0x00010003 is printed by GetPKCS11FileVersion
            /// as 2.5.1.3.
            /// </summary>
            public uint dwFileVersionMS;
            public uint dwFileVersionLS;
            public uint dwProductVersionMS;
            public uint dwProductVersionLS;
            public uint dwFileFlagsMask;
            public uint dwFileFlags;
            public uint dwFileOS;
            public uint dwFileType;
            public uint dwFileSubtype;
            public uint dwFileDateMS;
            public uint dwFileDateLS;
        }

        /// <summary>
        /// Handle from LoadLibrary or dlopen. IntPtr.Zero means nothing is loaded, and both
        /// UnloadPKCS11 and GetPKCS11FileName test for that.
        /// </summary>
        private IntPtr libHandle;
        /// <summary>
        /// Display name given to the constructor and returned by GetName. It plays no part in which
        /// file is loaded.
        /// </summary>
        private string libName;
        /// <summary>
        /// Path passed to the last successful LoadPKCS11, and null at any other time.
        /// GetPKCS11FileName falls back to it when the OS path query is skipped or fails.
        /// </summary>
        private string libFileName;
        /// <summary>
        /// Copy of the module's function table, meaningful only while libHandle is set.
        /// UnloadPKCS11 resets it to a default struct.
        /// </summary>
        public NativeFunctionListStruct nativeFunc;
        /// <summary>
        /// Delegates for the optional exports. A new struct leaves each field null, and a field
        /// stays null when the library lacks that symbol, so callers must test a field before
        /// invoking it.
        /// </summary>
        public ExtraFunctionListStruct extraFunc;

        /////////////////////////////////////////////
        //Base Win32 DLL functions.                //
        /////////////////////////////////////////////
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr LoadLibrary(string libName);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr libHandle, string funcName);

        [DllImport("kernel32")]
        public static extern bool FreeLibrary(IntPtr libHandle);

        /////////////////////////////////////////////
        //Base Linux DLL functions.                //
        /////////////////////////////////////////////
        [DllImport("libdl", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dlopen(string libName, int mode);

        /// <summary>
        /// dlsym mirrors GetProcAddress for the non-Windows branch. Both return IntPtr.Zero for an
        /// absent symbol, which lets LoadPKCS11 treat the extension exports as optional.
        /// </summary>
        [DllImport("libdl", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dlsym(IntPtr libHandle, string funcName);

        [DllImport("libdl", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool dlclose(IntPtr libHandle);

        /////////////////////////////////////////////
        //Custom DLL functions.                    //
        /////////////////////////////////////////////
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetModuleFileNameW(IntPtr hModule, char[] libPath, int libPathLen);

        /// <summary>
        /// Imports from the Windows version library, used only by GetPKCS11FileVersion.
        /// </summary>
        [DllImport("Version", CharSet = CharSet.Unicode)]
        public static extern int GetFileVersionInfoW(string libName, int ignore, int bufferLen, byte[] buffer);

        [DllImport("Version", CharSet = CharSet.Unicode)]
        public static extern int VerQueryValueW(byte[] buffer, string subBlock, ref IntPtr pFileInfo, ref uint pLen);

        /// <summary>
        /// Creates a wrapper with an empty name and no module loaded. LoadPKCS11 must be called
        /// before nativeFunc or extraFunc hold anything.
        /// </summary>
        public Pkcs11NativeWrapper()
        {
            libHandle = IntPtr.Zero;
            libName = "";
            libFileName = null;
        }

        public Pkcs11NativeWrapper(string name)
        {
            libHandle = IntPtr.Zero;
            libName = name;
            libFileName = null;
        }

        /// <summary>
        /// Releases the module if it is still loaded. If the wrapper never loaded a module or was
        /// already unloaded, UnloadPKCS11 returns early and nothing happens.
        /// </summary>
        ~Pkcs11NativeWrapper()
        {
            UnloadPKCS11();
        }

        public string GetName()
        {
            return libName;
        }

        /// <summary>
        /// Returns CKR_OK when the module opens and C_GetFunctionList succeeds. It returns
        /// CKR_GENERAL_ERROR when the library can't be opened, and CKR_FUNCTION_FAILED when the
        /// entry point is missing or fails. In the two CKR_FUNCTION_FAILED cases the handle is
        /// released and zeroed again, so no half-loaded state remains.
        /// </summary>
        public uint LoadPKCS11(string libraryFileName)
        {
            IntPtr funcPtr = IntPtr.Zero;
            PlatformID platId = Environment.OSVersion.Platform;
            // Unloading first makes a second call replace the earlier module instead of keeping
            // its handle open. The result is ignored because having nothing loaded is normal here.
            UnloadPKCS11();

            //Sprawdzamy platformę
            switch (platId)
            {
                // Only these four platform values take the Windows loader. Unix, MacOSX and any
                // other value fall to the dlopen branch.
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    {
                        //Ładujemy bibliotekę Win32 DLL
                        libHandle = LoadLibrary(libraryFileName);
                        if (libHandle == IntPtr.Zero)
                        {
                            return Pkcs11Const.CKR_GENERAL_ERROR;
                        }
                        //Wskaźnik na C_GetFunctionList
                        funcPtr = GetProcAddress(libHandle, "C_GetFunctionList");
                        if (funcPtr == IntPtr.Zero)
                        {
                            FreeLibrary(libHandle);
                            libHandle = IntPtr.Zero;
                            return Pkcs11Const.CKR_FUNCTION_FAILED;
                        }
                        // Wrapping the raw export in an NC_GetFunctionList delegate lets managed
                        // code call it. The call writes the address of the module's function table
                        // into funcPtr.
                        NC_GetFunctionList C_GetFunctionList = (NC_GetFunctionList)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_GetFunctionList));
                        //Pobieramy tabelę funkcji PKCS#11
                        funcPtr = IntPtr.Zero;
                        // A non-OK return leaves no usable table pointer, so the library is
                        // released before failing.
                        if (C_GetFunctionList(ref funcPtr) != Pkcs11Const.CKR_OK)
                        {
                            FreeLibrary(libHandle);
                            libHandle = IntPtr.Zero;
                            return Pkcs11Const.CKR_FUNCTION_FAILED;
                        }
                        //Kopiujemy tabelę do strukturki
                        nativeFunc = (NativeFunctionListStruct)Marshal.PtrToStructure(funcPtr, typeof(NativeFunctionListStruct));
                        //Ok wszystko załadowane zapisujemy parametry
                        libFileName = libraryFileName;
                        //A teraz pobieramy wskaźniki na niestandardowe funkcje   
                        extraFunc = new ExtraFunctionListStruct();
                        // Extension lookups run only after the table is copied and libFileName is
                        // recorded. A missing symbol leaves its delegate null and never fails the
                        // load.
                        funcPtr = GetProcAddress(libHandle, "C_GetPINCounter");
                        if (funcPtr != IntPtr.Zero)
                        {
                            extraFunc.C_GetPINCounter = (NC_GetPINCounter)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_GetPINCounter));
                        }
                        funcPtr = GetProcAddress(libHandle, "C_SetAuthenticationMode");
                        if (funcPtr != IntPtr.Zero)
                        {
                            extraFunc.C_SetAuthenticationMode = (NC_SetAuthenticationMode)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_SetAuthenticationMode));
                        }
                        funcPtr = GetProcAddress(libHandle, "C_SetCAN");
                        if (funcPtr != IntPtr.Zero)
                        {
                            extraFunc.C_SetCAN = (NC_SetCAN)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_SetCAN));
                        }
                        return Pkcs11Const.CKR_OK;
                    }
                // Repeats the Windows steps with dlopen, dlsym and dlclose. RTLD_LAZY lets the
                // library resolve its own function references on first use rather than at open
                // time.
                default:
                    {
                        //Ładujemy bibliotekę Linux .so.
                        libHandle = dlopen(libraryFileName, Pkcs11Const.RTLD_LAZY);
                        if (libHandle == IntPtr.Zero)
                        {
                            return Pkcs11Const.CKR_GENERAL_ERROR;
                        }
                        //Wskaźnik na C_GetFunctionList
                        funcPtr = dlsym(libHandle, "C_GetFunctionList");
                        if (funcPtr == IntPtr.Zero)
                        {
                            dlclose(libHandle);
                            libHandle = IntPtr.Zero;
                            return Pkcs11Const.CKR_FUNCTION_FAILED;
                        }
                        NC_GetFunctionList C_GetFunctionList = (NC_GetFunctionList)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_GetFunctionList));
                        //Pobieramy tabelę funkcji PKCS#11
                        funcPtr = IntPtr.Zero;
                        if (C_GetFunctionList(ref funcPtr) != Pkcs11Const.CKR_OK)
                        {
                            dlclose(libHandle);
                            libHandle = IntPtr.Zero;
                            return Pkcs11Const.CKR_FUNCTION_FAILED;
                        }
                        //Kopiujemy tabelę do strukturki
                        nativeFunc = (NativeFunctionListStruct)Marshal.PtrToStructure(funcPtr, typeof(NativeFunctionListStruct));
                        //Ok wszystko załadowane zapisujemy parametry
                        libFileName = libraryFileName;
                        //A teraz pobieramy wskaźniki na niestandardowe funkcje  
                        extraFunc = new ExtraFunctionListStruct();
                        funcPtr = dlsym(libHandle, "C_GetPINCounter");
                        if (funcPtr != IntPtr.Zero)
                        {
                            extraFunc.C_GetPINCounter = (NC_GetPINCounter)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_GetPINCounter));
                        }
                        funcPtr = dlsym(libHandle, "C_SetAuthenticationMode");
                        if (funcPtr != IntPtr.Zero)
                        {
                            extraFunc.C_SetAuthenticationMode = (NC_SetAuthenticationMode)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_SetAuthenticationMode));
                        }
                        funcPtr = dlsym(libHandle, "C_SetCAN");
                        if (funcPtr != IntPtr.Zero)
                        {
                            extraFunc.C_SetCAN = (NC_SetCAN)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(NC_SetCAN));
                        }
                        return Pkcs11Const.CKR_OK;
                    }
            }
        }

        /// <summary>
        /// Returns CKR_FUNCTION_FAILED when nothing is loaded, so repeated calls do no harm.
        /// Otherwise it releases the handle with the call that matches the platform and clears all
        /// loaded state.
        /// </summary>
        public uint UnloadPKCS11()
        {
            if (libHandle == IntPtr.Zero)
            {
                //Biblioteka nie jest załadowana
                return Pkcs11Const.CKR_FUNCTION_FAILED;
            }
            //Sprawdzamy platformę
            PlatformID platId = Environment.OSVersion.Platform;
            switch (platId)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    {
                        //Zwalniamy bibliotekę Win32 DLL
                        FreeLibrary(libHandle);
                        break;
                    }
                default:
                    {
                        //Zwalniamy bibliotekę Linuksową *.so
                        dlclose(libHandle);
                        break;
                    }
            }
            //Ustawiamy uchwyt
            libHandle = IntPtr.Zero;
            //Ustawiamy nazwę pliku
            libFileName = null;
            //Kasujemy referencje do funkcji
            nativeFunc = new NativeFunctionListStruct();
            // Both structs are replaced with fresh defaults, so neither keeps a delegate or table
            // pointer into the released module.
            extraFunc = new ExtraFunctionListStruct();
            return Pkcs11Const.CKR_OK;
        }

        /// <summary>
        /// Asks the OS for the full path of the loaded module, which can differ from the name given
        /// to LoadPKCS11 when that name was relative or resolved by a search. Any exception, such
        /// as the kernel32 import failing to load on a non-Windows platform, is swallowed and the
        /// stored name is returned.
        /// </summary>
        public string GetPKCS11FileName()
        {
            string libPath = libFileName;
            try
            {
                // Paths longer than 256 characters are truncated to what fits in the buffer. With
                // nothing loaded the handle would name the host program, so the fallback stays.
                if (libHandle == IntPtr.Zero) { return libPath; }
                char[] libPathW = new char[256];
                // The return value is the number of characters written, so the string takes only
                // that many from the buffer. A 40-character path gives libPathLen 40, not 256.
                int libPathLen = GetModuleFileNameW(libHandle, libPathW, libPathW.Length);
                libPath = new string(libPathW, 0, libPathLen);
            }
            catch
            {
                //Olewamy to
            }
            return libPath;
        }

        /// <summary>
        /// Returns an empty string when the version resource can't be read or parsed. Otherwise it
        /// returns four dot-separated numbers taken from the fixed file-version fields.
        /// </summary>
        public string GetPKCS11FileVersion()
        {
            string libVer = "";

            try
            {
                //Pobieramy nazwę pliku biblioteki
                string libPath = GetPKCS11FileName();
                //Pobieramy informacje o wersji
                byte[] libVerInfo = new byte[4096];
                // A zero return means the file has no readable version resource, and libVer stays
                // empty.
                if (GetFileVersionInfoW(libPath, 0, libVerInfo.Length, libVerInfo) != 0)
                {
                    uint libVerLen = 0;
                    IntPtr pLibVer = IntPtr.Zero;
                    // The "\\" sub-block selects the root VS_FIXEDFILEINFO. pLibVer then points
                    // inside libVerInfo, so the array stays pinned until it is read.
                    GCHandle pin = GCHandle.Alloc(libVerInfo, GCHandleType.Pinned);
                    if (VerQueryValueW(libVerInfo, "\\", ref pLibVer, ref libVerLen) != 0)
                    {
                        FIXEDFILEINFO libVerMod = (FIXEDFILEINFO)Marshal.PtrToStructure(pLibVer, typeof(FIXEDFILEINFO));
                        // The high and low 16 bits of each half are printed in turn. For example,
                        // dwFileVersionMS 0x000A0003 gives "10.3" for the first two parts.
                        libVer = (libVerMod.dwFileVersionMS >> 16).ToString() + "." + (libVerMod.dwFileVersionMS & 0x0000FFFF).ToString() + "." + (libVerMod.dwFileVersionLS >> 16).ToString() + "." + (libVerMod.dwFileVersionLS & 0x0000FFFF).ToString();
                    }
                    pin.Free();
                }
            }
            catch
            {
                //Olewamy to
            }
            return libVer;
        }
    }
}
