using System;
using System.Runtime.InteropServices;

namespace Torvonix.Setup.Native
{
    /// <summary>
    /// Field order must stay Low, then High. The full value is ((ulong)HighDateTime &lt;&lt; 32) |
    /// LowDateTime, in 100-ns units since 1601, the form DateTime.FromFileTime expects.
    /// </summary>
    internal struct FILETIME
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    /// <summary>
    /// Levels 0 to 5 are exclusive. Values from 32 up are flags ORed onto one level, e.g. Basic |
    /// ProgressOnly = 3 | 64 = 67. Without [Flags], such a mix prints as a bare number.
    /// </summary>
    internal enum MsiInstallUILevel : uint
    {
        NoChange       = 0,  // UI level is unchanged
        Default        = 1, // default UI is used
        None           = 2,    // completely silent installation
        Basic          = 3,   // simple progress and error handling
        Reduced        = 4,   // authored UI, wizard dialogs suppressed
        Full           = 5,      // authored UI with wizards, progress, errors
        EndDialog      = 128,    // display success/failure dialog at end of install
        ProgressOnly   = 64,   // display only progress dialog
        HideCancel     = 32,     // do not display the cancel button in basic UI
        SourceResOnly  = 256,     // Show only the dialogs that are displayed when the install requires source resolution.
    }

    /// <summary>
    /// Each type sits in the high byte: Error is 1 &lt;&lt; 24 = 16777216, and ShowDialog is 14
    /// &lt;&lt; 24. A UI handler's messageType also carries button and icon bits in the low bits,
    /// so mask it with 0xFF000000 before comparing. All values fit in uint despite the long base
    /// type.
    /// </summary>
    internal enum MsiInstallMessage : long
    {
        FatalExit     = 0,           // premature termination, possibly fatal OOM
        Error         = 16777216,        // formatted error message, user will be asked for abort/cancel/ignore
        Warning       = 33554432,         // formatted warning message, user will be asked for abort/cancel/ignore
        User          = 50331648,           // formatted information message, user will be asked for abort/cancel/ignore
        Info          = 67108864,           // informative message for log
        FilesInUse    = 83886080,           // list of files in use that need to be replaced
        ResolveSource = 100663296,      // request to determine a valid source location
        OutOfDiskSpace = 117440512,     // insufficient disk space message
        ActionStart    = 134217728,     // informative message. No user interaction needed
        ActionData     = 150994944,     // informative data during actions, such as how many ticks
        Progress       = 167772160,     // numeric progress data to show or hide a progress gauge
        CommonData     = 184549376,     // network information
        Initialize     = 201326592,     // Signal to the UI level to perform any initialization
        Terminate      = 218103808,     // Signal to the UI level to perform any cleanup
        ShowDialog     = 234881024,     // Display a modal dialog box
    }

    /// <summary>
    /// Each bit is 1 shifted by the matching message index. For example, Error 1 &lt;&lt; 1 pairs
    /// with Error 1 &lt;&lt; 24 above, and ResolveSource 1 &lt;&lt; 6 pairs with 6 &lt;&lt; 24.
    /// </summary>
    [System.Flags]
    internal enum MsiInstallLogMode : uint
    {
        None       = 0U,           // no logging
        FatalExit  = 1,        // premature termination, possibly fatal OOM
        Error      = 2,            // formatted error message, user will be asked for abort/cancel/ignore
        Warning    = 4,          // formatted warning message, user will be asked for abort/cancel/ignore
        User       = 8,            // formatted information message, user will be asked for abort/cancel/ignore
        Info       = 16, // informative message for log
        ResolveSource = 64, // request to determine a valid source location
        OutOfDiskSpace = 128,       // insufficient disk space message
        ActionStart    = 256,       // informative message. No user interaction needed
        ActionData     = 512,       // informative data during actions, such as how many ticks
        CommonData     = 2048,      // network information
        /// <summary>
        /// PropertyDump, Verbose and ExtraDebug share their bits with Progress, Initialize and
        /// Terminate. The same bit can mean either, and ToString may name either.
        /// </summary>
        PropertyDump   = 1024,  // dump of public properties
        Verbose        = 4096,      // verbose extra info
        ExtraDebug     = 8192,      // extra internal debugging information
        Progress       = 1024,      // numeric progress data
        Initialize     = 4096,      // New in v2.0.2600.0: internal
        Terminate      = 8192,      // New in v2.0.2600.0: internal
        ShowDialog     = 16384, // New in v2.0.2600.0
        ExternalUI     = 20239    // Inside CA: log to external UI handler
    }

    internal enum MsiLogAttribute
    {
        /// <summary>
        /// Combine the values by OR; Append with FlushEachLine is 3.
        /// </summary>
        Append = (1),
        FlushEachLine = (2)
    }

    internal enum MsiOpenPackageFlags : uint
    {
        None = 0,
        IgnoreMachineState = 1
    }

    internal enum MsiInstallType
    {
        Default = 0, // install msi normally
        NetworkImage = 1, // administrative image
        SingleInstance = 2
    }

    internal enum MsiInstallMode
    {
        NoSourceResolution = -3, // don't invoke source resolution, fail if not ready
        NoDetection        = -2, // don't detect existing features, detection will be invoked later
        Existing           = -1, // install/advertise only what is already installed
        Default            = 0  // install/advertise to default state
    }

    internal enum MsiDbPersistMode
    {
        ReadOnly = 0, // database open read-only, no persistent changes
        Transact = 1, // database read/write in transaction
        Direct = 2, // database direct read/write without transaction
        Create = 3, // create new database, transact mode read/write
        CreateDirect = 4, // create new database, direct mode read/write
        PatchFile = 16 // 32 / sizeof(WCHAR), the value for the wide calls
    }

    internal enum MsiDbState
    {
        Error = -1, // installer database handle is not open
        Read = 0,
        Write = 1
    }

    internal enum MsiColInfoType
    {
        Names = 0, // return or set column names
        Types = 1  // return or set column types
    }

    internal enum MsiAdvertismentOptions : uint
    {
        None = 0,
        Instance = 1
    }

    [System.Flags]
    internal enum MsiFeatureInstallState
    {
        Advertised = (1 << 1), // Advertised
        Absent = (1 << 2), // Uninstalled
        Local = (1 << 3), // Local
        Source = (1 << 4), // Run from source, CD or Net
        Default = (1 << 5) // Use Default, local or source
        
    }

    /// <summary>
    /// All is 1 + 2 + 4 + 8 + 16 = 31, which leaves out NounSupportedAdvertise (32).
    /// </summary>
    [System.Flags]
    internal enum MsiInstallFeatureAttribute
    {
        FavorLocal = 1,//0x00000001, 
        FavorSource = 2,//0x00000002, 
        FollowParent = 4,//0x00000004, 
        FavorAdvertise = 8,//0x00000008, 
        DisallowAdvertise = 16,//0x00000010, 
        NounSupportedAdvertise = 32,//0x00000020, 
        All = 31//0x0000001F 
    }

    internal enum MsiInstallLevel
    {
        Default = 0,
        Minimum = 1,
        Maximum = 65535
    }

    /// <summary>
    /// Combine the values by OR, e.g. FileMissing | Package = 2 + 1024 = 1026.
    /// </summary>
    [System.Flags]
    internal enum MsiReinstallMode : uint
    {
        Repair = (1 << 0),		/* Reinstall missing files and registry entries */
        FileMissing = (1 << 1),		/* Reinstall missing files */
        FileOlderVersion = (1 << 2),		/* Reinstall if file older */
        FileEqualVersion = (1 << 3),		/* Reinstall if file is old or equal */
        FileExact = (1 << 4),		/* Reinstall if files is not exactly equal */
        FileVerify = (1 << 5),		/* Always reinstall */
        FileReplace = (1 << 6),		/* Reinstall always, this bit is set for all valid file operations  */
        MachineData = (1 << 7),		/* Repair all user specific registry entries */
        UserData = (1 << 8),		/* Repair all machine specific registry entries */
        Shortcut = (1 << 9),		/* Create all shortcut(s) */
        Package = (1 << 10),	/* Recache msi/msp files */
    }

    /// <summary>
    /// A type is built from a base kind (1 to 7), a source (0x00 to 0x30) and option bits, e.g. Exe
    /// | Directory | Continue = 0x2 | 0x20 | 0x40 = 0x62.
    /// </summary>
    internal enum MsiCustomActionType
    {
        Dll             = 0x00000001, // Target = entry point name
        Exe             = 0x00000002, // Target = command line args
        TextData        = 0x00000003, // Target = text string to be formatted and set into property
        JScript         = 0x00000005, // Target = entry point name, null if none to call
        VBScript        = 0x00000006, // Target = entry point name, null if none to call
        Install         = 0x00000007, // Target = property list for nested engine initialization
        BinaryData      = 0x00000000, // Source = File.File, ignored for installed files
        SourceFile      = 0x00000010, // Source = Property holding file path, Target = File.File, ignored for installed files
        Directory       = 0x00000020, // Source = Property holding folder path, Target = Directory.Directory
        Property        = 0x00000030, // Source = Property, Target = Sets the value Property.Property
        Continue        = 0x00000040, // ORed with type if failure is ignored
        Async           = 0x00000080, // ORed with type if to be executed asynchronously
        FirstSequence   = 0x00000100, // ORed with type if to be taken from first sequence
        OncePerProcess  = 0x00000200, // ORed with type if to be executed only once per process
        ClientRepeat    = 0x00000300, // ORed with type if to be executed first time on client, 2nd on server
        InScript        = 0x00000400, // ORed with type if to be queued for execution within script
        /// <summary>
        /// Rollback and Commit reuse the bits of FirstSequence and OncePerProcess, and ClientRepeat
        /// is both bits together. They read differently only when InScript is also set.
        /// </summary>
        Rollback        = 0x00000100, // ORed with InScript if to be queued for execution after Commit succeeds
        Commit          = 0x00000200, // ORed with InScript if to be queued for execution immediately after Commit succeeds
        NoImpersonate   = 0x00000800, // ORed with InScript if to be executed in system context, not impersonated context
        TSAware         = 0x00004000, // ORed with InScript if to run in Terminal Server install mode
        Type64BitScript = 0x00001000, // ORed with type for 64 bit scripted code
        HideTarget      = 0x00002000, // ORed with type to not log the target
    }

    internal enum MsiCondition
    {
        False = 0,
        True = 1,
        None = 2,
        Error = 3
    }

    internal enum MsiCostTree
    {
        SelfOnly   = 0,
        Children   = 1,
        Parents    = 2,
        Reserved   = 3
    }

    internal enum MsiAssemblyInfo : uint
    {
        NetAssembly = 0,
        Win32Assembly = 1
    }

    /// <summary>
    /// Bits up to 0x80 apply to every control. Higher bits are reused per control kind, e.g.
    /// 0x10000 is Transparent, RemovableVolume, Sorted or ImageHandle, and ToString cannot tell
    /// these apart.
    /// </summary>
    [System.Flags]
    internal enum MsiControlAttribute
    {
        Visible      = 0x0000_0001,
        Enabled      = 0x0000_0002,
        Sunken       = 0x0000_0004,
        Indirect     = 0x0000_0008,
        Integer      = 0x0000_0010,
        RTLRO        = 0x0000_0020,
        RightAligned = 0x0000_0040,
        LeftScroll   = 0x0000_0080,
        /// <summary>
        /// 0x20 | 0x40 | 0x80 = 0xE0.
        /// </summary>
        BiDi = (RTLRO | RightAligned | LeftScroll),
        Transparent         = 0x0001_0000,
        NoPrefix            = 0x0002_0000,
        NoWrap              = 0x0004_0000,
        FormatSize          = 0x0008_0000,
        UsersLanguage       = 0x0010_0000,
        MultiLine           = 0x0000_1000,
        PasswordInput       = 0x0020_0000,
        Progress95          = 0x0000_1000,
        RemovableVolume = 0x0001_0000,
        FixedVolume = 0x0002_0000,
        RemoteVolume = 0x0004_0000,
        CDRomVolume = 0x0008_0000,
        RAMDiskVolume = 0x0010_0000,
        FloppyVolume = 0x0020_0000,
        ShowRollbackCost = 0x0040_0000,
        Sorted              = 0x0001_0000,
        ComboList           = 0x0002_0000,
        ImageHandle         = 0x0001_0000,
        PushLike            = 0x0002_0000,
        Bitmap              = 0x0004_0000,
        Icon                = 0x0008_0000,
        FixedSize           = 0x0010_0000,
        IconSize16 = 0x0020_0000,
        IconSize32 = 0x0040_0000,
        /// <summary>
        /// IconSize48 is IconSize16 | IconSize32 = 0x600000, and HasFlag(IconSize16) is also true
        /// for it. To read the size, mask both bits and compare.
        /// </summary>
        IconSize48 = 0x0060_0000,
        HasBorder = 0x0100_0000,
    }
    [System.Flags]
    internal enum MsiTransformError
    {
        /// <summary>
        /// Combine the values by OR, e.g. AddExistingRow | DelMissingRow = 3.
        /// </summary>
        None = 0,
        AddExistingRow      = 1,
        DelMissingRow       = 2,
        AddExistingTable    = 4,
        DelMissingTable     = 8,
        UpdateMissingRow    = 16,// 5-7 - reserved for future error conditions
        ChangeCodePage      = 32,// transform and database code pages do not match
        ViewTransform       = 256
    }

    /// <summary>
    /// Native code keeps only a function pointer, so the delegate instance must be held in a field
    /// while it is registered, or the GC may collect it. Return 0 to leave the message to the
    /// installer's own UI.
    /// </summary>
    internal delegate int MsiInstallUIHandler(IntPtr context, uint messageType, [param:MarshalAs(UnmanagedType.LPTStr)] string message);
}

namespace Torvonix.Setup.Native
{
    /// <summary>
    /// The msi.dll functions that the setup calls, through their Unicode entry points.
    /// </summary>
    internal static class MsiNativeMethods
    {
        [DllImport(Constants.MSILibrary, CharSet = CharSet.Unicode, EntryPoint = "MsiInstallProductW")]
        internal static extern uint MsiInstallProduct(string packagePath, string commandLine);

        [DllImport(Constants.MSILibrary, CharSet = CharSet.Unicode, EntryPoint = "MsiOpenDatabaseW")]
        internal static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport(Constants.MSILibrary, CharSet = CharSet.Unicode, EntryPoint = "MsiGetSummaryInformationW")]
        internal static extern uint MsiGetSummaryInformation(IntPtr database, string databasePath, uint updateCount, out IntPtr summaryInfo);

        [DllImport(Constants.MSILibrary, CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoGetPropertyW")]
        internal static extern uint MsiSummaryInfoGetProperty(IntPtr summaryInfo, uint property, out uint dataType, out int intValue, ref FILETIME fileTimeValue, System.Text.StringBuilder value, ref uint valueLength);

        [DllImport(Constants.MSILibrary, CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoSetPropertyW")]
        internal static extern uint MsiSummaryInfoSetProperty(IntPtr summaryInfo, uint property, uint dataType, int intValue, ref FILETIME fileTimeValue, string value);

        [DllImport(Constants.MSILibrary)]
        internal static extern uint MsiSummaryInfoPersist(IntPtr summaryInfo);

        [DllImport(Constants.MSILibrary)]
        internal static extern uint MsiDatabaseCommit(IntPtr database);

        [DllImport(Constants.MSILibrary)]
        internal static extern uint MsiCloseHandle(IntPtr handle);
    }
}
