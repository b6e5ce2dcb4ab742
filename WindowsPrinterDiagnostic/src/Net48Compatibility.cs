using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WindowsPrinterDiagnostic
{
    /// <summary>
    /// Members the collector uses that .NET Framework 4.8 lacks and the Polyfill package does not
    /// supply (or, for ProcessPath, supplies as the runtime's path under Mono).
    /// </summary>
    internal static class Net48Compatibility
    {
        private const int EM_SETCUEBANNER = 0x1501;

        extension(Environment)
        {
            /// <summary>
            /// The collector's own executable. Under Mono the process image is the mono runtime,
            /// so the collector's assembly names the .exe.
            /// </summary>
            public static string? ProcessPath => typeof(Net48Compatibility).Assembly.Location;
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(TextBox textBox)
        {
            /// <summary>
            /// Shown as the Windows edit control's cue banner; other platforms have no cue banner.
            /// </summary>
            public string PlaceholderText
            {
                set
                {
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                    textBox.HandleCreated += (_, _) => SendMessage(textBox.Handle, EM_SETCUEBANNER, 1, value);
                }
            }
        }

        extension(RSA rsa)
        {
            /// <summary>
            /// Imports a PKCS#1 RSAPublicKey: SEQUENCE { INTEGER modulus, INTEGER publicExponent }.
            /// </summary>
            public void ImportRSAPublicKey(byte[] source, out int bytesRead)
            {
                var position = 0;
                ReadDerHeader(source, ref position, 0x30);
                var modulus = ReadDerInteger(source, ref position);
                var exponent = ReadDerInteger(source, ref position);
                bytesRead = position;
                rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            }
        }

        public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
        {
            var builder = new StringBuilder();
            var start = 0;
            int index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                builder.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return builder.Append(text, start, text.Length - start).ToString();
        }

        private static int ReadDerHeader(byte[] data, ref int position, byte tag)
        {
            if (data[position++] != tag)
                throw new CryptographicException("Chave RSA PKCS#1 invalida.");
            int length = data[position++];
            if (length >= 0x80)
            {
                var count = length & 0x7F;
                length = 0;
                while (count-- > 0)
                    length = (length << 8) | data[position++];
            }
            if (position + length > data.Length)
                throw new CryptographicException("Chave RSA PKCS#1 truncada.");
            return length;
        }

        private static byte[] ReadDerInteger(byte[] data, ref int position)
        {
            var length = ReadDerHeader(data, ref position, 0x02);
            var start = position;
            position += length;
            // DER adds a leading zero to keep positive integers positive; RSAParameters wants the
            // unsigned big-endian value.
            while (length > 1 && data[start] == 0)
            {
                start++;
                length--;
            }
            var value = new byte[length];
            Array.Copy(data, start, value, 0, length);
            return value;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, int wParam, string lParam);
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        SystemAware = 1
    }

    internal static class HighDpiModeCompatibility
    {
        extension(Application)
        {
            /// <summary>
            /// .NET Framework sets system DPI awareness through user32; other platforms have none.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode) =>
                Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }
}
