using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace FenvaRa.Native;

/// <summary>
/// The .NET Framework 4.8 equivalents of the newer APIs the program is written against.
/// </summary>
internal static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint value)
    {
        public long ToInt64() => ((IntPtr)value).ToInt64();
    }

    extension(Marshal)
    {
        public static IntPtr StringToCoTaskMemUTF8(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text + "\0");
            var memory = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, memory, bytes.Length);
            return memory;
        }

        public static string? PtrToStringUTF8(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    extension(Application)
    {
        // Windows Forms on .NET Framework takes its DPI awareness from the manifest; there is
        // nothing to switch at run time.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(DecompressionMethods)
    {
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }

    extension(TextBox box)
    {
        // The framework's text box draws no placeholder; the text stays as its accessible name.
        public string PlaceholderText
        {
            get => box.AccessibleName;
            set => box.AccessibleName = value;
        }
    }
}

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}
