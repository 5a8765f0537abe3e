using System.Runtime.InteropServices;

namespace PriroRel.Core.Vpn;

internal enum WindowsTunnelArchitecture
{
    HevSocks5,
    NativeXrayTun,
    SystemProxy
}

internal enum TunnelEgressDecision
{
    Confirmed,
    Failed,
}

public enum TrafficCaptureMode
{
    Tun,
    SystemProxy,
}

public interface ISystemProxyBackend
{
    SystemProxySettings Read();
    void Write(SystemProxySettings settings);
}

public interface ISystemProxyLeaseStore
{
    /// <summary>
    /// Dispose the returned handle to release the lock taken here.
    /// </summary>
    IDisposable Lock();
    /// <summary>
    /// Returns null when no lease is stored.
    /// </summary>
    SystemProxyLease? Load();
    void Save(SystemProxyLease lease);
    void Clear();
}

/// <summary>
/// The current user's WinINet proxy settings of the LAN connection, read and written as
/// per-connection options; every write is announced so running programs pick it up.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsSystemProxyBackend : ISystemProxyBackend
{
    private const int InternetOptionRefresh = 37;
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionPerConnectionOption = 75;
    private const int PerConnFlags = 1;
    private const int PerConnProxyServer = 2;
    private const int PerConnProxyBypass = 3;
    private const int PerConnAutoConfigUrl = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct PerConnOptionList
    {
        public int Size;
        public IntPtr Connection;
        public int OptionCount;
        public int OptionError;
        public IntPtr Options;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct PerConnValue
    {
        [FieldOffset(0)] public int Number;
        [FieldOffset(0)] public IntPtr Text;
        [FieldOffset(0)] public long FileTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PerConnOption
    {
        public int Option;
        public PerConnValue Value;
    }

    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    private static extern bool InternetQueryOption(IntPtr internet, int option, ref PerConnOptionList buffer, ref int length);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, ref PerConnOptionList buffer, int length);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);

    public SystemProxySettings Read()
    {
        var options = new[] { Option(PerConnFlags), Option(PerConnProxyServer), Option(PerConnProxyBypass), Option(PerConnAutoConfigUrl) };
        return WithOptions(options, (ref PerConnOptionList list) =>
        {
            var length = Marshal.SizeOf<PerConnOptionList>();
            if (!InternetQueryOption(IntPtr.Zero, InternetOptionPerConnectionOption, ref list, ref length))
                throw new IOException("Не удалось прочитать настройки прокси Windows.", new System.ComponentModel.Win32Exception());
            var read = Unpack(list);
            try
            {
                return new SystemProxySettings((uint)read[0].Value.Number, Text(read[1]), Text(read[2]), Text(read[3]));
            }
            finally
            {
                foreach (var option in read.Skip(1)) if (option.Value.Text != IntPtr.Zero) GlobalFree(option.Value.Text);
            }
        });
    }

    public void Write(SystemProxySettings settings)
    {
        var texts = new[] { settings.Server, settings.Bypass, settings.AutoConfigUrl }.Select(Marshal.StringToHGlobalUni).ToArray();
        try
        {
            var options = new[] { Option(PerConnFlags, number: (int)settings.Flags), Option(PerConnProxyServer, texts[0]), Option(PerConnProxyBypass, texts[1]), Option(PerConnAutoConfigUrl, texts[2]) };
            WithOptions(options, (ref PerConnOptionList list) =>
            {
                if (!InternetSetOption(IntPtr.Zero, InternetOptionPerConnectionOption, ref list, Marshal.SizeOf<PerConnOptionList>()))
                    throw new IOException("Не удалось изменить настройки прокси Windows.", new System.ComponentModel.Win32Exception());
                return true;
            });
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }
        finally
        {
            foreach (var text in texts) Marshal.FreeHGlobal(text);
        }
    }

    private delegate T ListAction<T>(ref PerConnOptionList list);

    /// <summary>
    /// Lays the options out in unmanaged memory for one WinINet call and frees them after it.
    /// </summary>
    private static T WithOptions<T>(PerConnOption[] options, ListAction<T> action)
    {
        var size = Marshal.SizeOf<PerConnOption>();
        var buffer = Marshal.AllocHGlobal(size * options.Length);
        try
        {
            for (var i = 0; i < options.Length; i++) Marshal.StructureToPtr(options[i], buffer + i * size, false);
            var list = new PerConnOptionList { Size = Marshal.SizeOf<PerConnOptionList>(), OptionCount = options.Length, Options = buffer };
            return action(ref list);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static PerConnOption[] Unpack(PerConnOptionList list)
    {
        var size = Marshal.SizeOf<PerConnOption>();
        return Enumerable.Range(0, list.OptionCount).Select(i => Marshal.PtrToStructure<PerConnOption>(list.Options + i * size)).ToArray();
    }

    private static PerConnOption Option(int option, IntPtr text = default, int number = 0) =>
        text == IntPtr.Zero ? new() { Option = option, Value = new() { Number = number } } : new() { Option = option, Value = new() { Text = text } };

    private static string Text(PerConnOption option) =>
        option.Value.Text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(option.Value.Text) ?? "";
}
