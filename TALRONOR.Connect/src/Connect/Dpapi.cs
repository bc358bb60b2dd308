/*
 * Wraps the Windows DPAPI functions from crypt32 so that byte arrays can be encrypted and
 * decrypted inside the game process. Protect and Unprotect both go through Run. Run pins the input
 * and the fixed entropy array, builds DataBlob structs that point at them, calls the chosen native
 * function with prompts forbidden, copies the result into a managed array and frees the native
 * buffer. Available gates each call: on any platform other than Win32NT, Run throws before
 * touching native code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TALRONOR.Connect
{
    // Cifrado de las contraseñas del almacén con DPAPI (crypt32): los datos
    // se cifran con una clave derivada de la cuenta de Windows que ejecuta
    // el juego en esta PC; solo esa misma cuenta en esa máquina puede
    // descifrarlos con CryptUnprotectData.
    public static class Dpapi
    {
        /// <summary>
        /// Both native calls pass this flag, so DPAPI must fail rather than show a prompt.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        // Entropía fija del mod: sin ella CryptUnprotectData no descifra
        // los datos aunque se le pase el blob.
        private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("talronor.connect/v1");

        /// <summary>
        /// Mirrors the native DATA_BLOB: a byte count followed by a pointer. Sequential layout
        /// keeps the fields in that order for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob dataIn,
            string description,
            ref DataBlob entropy,
            IntPtr reserved,
            IntPtr prompt,
            int flags,
            out DataBlob dataOut);

        /// <summary>
        /// Here the description is an IntPtr passed as zero, so no description string comes back
        /// from decryption.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob dataIn,
            IntPtr description,
            ref DataBlob entropy,
            IntPtr reserved,
            IntPtr prompt,
            int flags,
            out DataBlob dataOut);

        /// <summary>
        /// Releases the output buffer that DPAPI allocates for dataOut.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        public static bool Available
        {
            // Win32NT covers NT-based Windows. Every other platform reports false.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static byte[] Protect(byte[] plain)
        {
            return Run(plain, protect: true);
        }

        public static byte[] Unprotect(byte[] cipher)
        {
            return Run(cipher, protect: false);
        }

        private static byte[] Run(byte[] input, bool protect)
        {
            if (!Available) throw new PlatformNotSupportedException("DPAPI solo existe en Windows");
            if (input == null) throw new ArgumentNullException("input");

            // Pinning stops the garbage collector from moving the arrays while native code reads
            // them through raw pointers.
            GCHandle inHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
            GCHandle entHandle = GCHandle.Alloc(s_entropy, GCHandleType.Pinned);
            // Declared outside the try so that finally can tell whether native code filled pbData.
            DataBlob outBlob = new DataBlob();
            try
            {
                DataBlob inBlob = new DataBlob { cbData = input.Length, pbData = inHandle.AddrOfPinnedObject() };
                DataBlob entBlob = new DataBlob { cbData = s_entropy.Length, pbData = entHandle.AddrOfPinnedObject() };
                bool ok = protect
                    ? CryptProtectData(ref inBlob, "talronor.connect", ref entBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob);
                // GetLastWin32Error is meaningful here because both imports set SetLastError =
                // true.
                if (!ok)
                    throw new InvalidOperationException("DPAPI falló (error " + Marshal.GetLastWin32Error() + ")");

                // The bytes must be copied before finally frees the native buffer.
                byte[] output = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
                return output;
            }
            finally
            {
                // Freed only when non-zero, which covers a failed call that allocated nothing.
                // Both pins are released on every path, including exceptions.
                if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
                inHandle.Free();
                entHandle.Free();
            }
        }
    }
}
