/*
 * Reports the machine's processor architecture by asking Windows for system information and
 * mapping its code, and separately whether the current process is 64-bit.
 */
using System;
using System.Runtime.InteropServices;


namespace Torvonix.Setup.Native
{
    internal static class Processor
    {
        #region Helpers

        private static ProcessorArchitecture Convert(ushort wProcessorArchitecture)
        {
            // Only codes 9 and 0 are recognised; 0xffff and every other code become Unknown.
            switch (wProcessorArchitecture)
            {
                case 9:
                    return ProcessorArchitecture.X64;
                case 0:
                    return ProcessorArchitecture.X86;
                case 0xffff:
                default:
                    return ProcessorArchitecture.Unknown;
            }
        }
        #endregion

        public static ProcessorArchitecture Architecture
        {
            get
            {
                NativeStructs.SYSTEM_INFO systemInfo = new NativeStructs.SYSTEM_INFO();
                NativeMethods.GetSystemInfo(ref systemInfo);
                ProcessorArchitecture processorArchitecture = Convert(systemInfo.wProcessorArchitecture);
                return processorArchitecture;
            }
        }

        /// <summary>
        /// Checks pointer size, so it reflects the running process rather than the OS: a 32-bit
        /// process on a 64-bit system returns false.
        /// </summary>
        public static bool IsX64()
        {
            return (8 == System.UIntPtr.Size);
        }
    }
}
