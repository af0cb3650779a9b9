/*
 * Drives a spectrometer through a native C library. It scans for devices, opens the first one,
 * reads its identity, pixel count, wavelength range and per-pixel wavelengths, reads and then sets
 * the integration time, fetches one spectrum and prints its first and last five points. When the
 * device spans more than 400 to 800 nm, it requests that sub-range and prints the pixels the
 * library reports. Require turns any nonzero status from a native call into an exception, and an
 * opened flag lets the catch block close the device only after a successful open.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Brisatec Direct 光谱仪 — C# (.NET) 调用示例
/// 演示如何通过 BrisatecDirect.dll (P/Invoke) 调用 Brisatec Direct 光谱仪
///
/// 编译: csc BrisatecDirectDemo.cs
/// 运行: 将 BrisatecDirect.dll 放在 exe 同目录下再执行
/// </summary>
class BrisatecDirectDemo
{
    /// <summary>
    /// Every import below binds to this library name, which is loaded on the first native call.
    /// </summary>
    const string DLL = "BrisatecDirect.dll";

    /// <summary>
    /// Require treats any other returned value, positive or negative, as failure.
    /// </summary>
    const int SUCCESS = 0;

    /// <summary>
    /// All imports use Cdecl so the caller cleans the stack, matching plain C exports. Main treats
    /// this return value as a device count, so zero or a negative value means no device, not a
    /// status code.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_scan_devices();

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_open_device(int index);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern void brisatec_direct_close_device();

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_device_info(ref BrisatecDirectDeviceInfo info);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_wavelength_count(ref ushort count);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_full_wavelength_range(
        ref double start,
        ref double end);

    /// <summary>
    /// The [Out] arrays are filled in place, and max_len tells the library how many elements fit.
    /// Main passes the same count it used to allocate each array.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_full_wavelength_data(
        [Out] double[] buffer,
        int max_len);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_full_spectrum_data(
        [Out] ushort[] buffer,
        int max_len);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_set_integration_time(uint us);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_integration_time(ref uint us);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_set_selected_wavelength_range(
        double start, double end);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    static extern int brisatec_direct_get_selected_wavelength_range(
        ref BrisatecDirectSelectedWavelengthRange range);

    /// <summary>
    /// Example: Require(-3, "open_device") throws with the message "open_device failed, code=-3",
    /// which the catch block in Main prints.
    /// </summary>
    static void Require(int code, string what)
    {
        if (code != SUCCESS)
            throw new InvalidOperationException(
                string.Format("{0} failed, code={1}", what, code));
    }

    static void WaitExit()
    {
        Console.Write("按任意键退出...");
        // ReadKey throws when console input is redirected, so the exception is swallowed and the
        // program ends without waiting.
        try { Console.ReadKey(); } catch { }
    }

    /// <summary>
    /// The field order and sizes must match the native struct: two 4-byte integers, then fixed ANSI
    /// buffers of 32, 32, 32 and 64 bytes. Each buffer becomes a string cut at the first null
    /// character.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct BrisatecDirectDeviceInfo
    {
        public int protocol;
        public uint capabilities;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string protocol_name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string serial_number;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string hardware_version;
    }

    /// <summary>
    /// Uses sequential layout with default packing: four doubles followed by three ushorts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BrisatecDirectSelectedWavelengthRange
    {
        public double request_start_nm;
        public double request_end_nm;
        public double actual_start_nm;
        public double actual_end_nm;
        public ushort start_pixel;
        public ushort end_pixel;
        public ushort count;
    }

    static void Main()
    {
        // This is set only after open succeeds, so the catch block never closes a device that was
        // not opened.
        bool opened = false;
        try
        {
            int cnt = brisatec_direct_scan_devices();
            if (cnt <= 0)
            {
                Console.WriteLine("No device found.");
                WaitExit();
                return;
            }
            Console.WriteLine(string.Format("Found {0} device(s).", cnt));

            // Always opens index 0, the first device found, even when several are present.
            Require(brisatec_direct_open_device(0), "open_device");
            opened = true;

            // 设备信息
            var info = new BrisatecDirectDeviceInfo();
            Require(brisatec_direct_get_device_info(ref info), "get_device_info");
            Console.WriteLine(string.Format("Model: {0}, Serial: {1}, HW: {2}",
                info.model, info.serial_number, info.hardware_version));

            // 波长信息
            ushort wlCount = 0;
            Require(brisatec_direct_get_wavelength_count(ref wlCount), "get_wavelength_count");
            Console.WriteLine(string.Format("Wavelength count: {0}", wlCount));

            double rngStart = 0, rngEnd = 0;
            Require(brisatec_direct_get_full_wavelength_range(ref rngStart, ref rngEnd),
                "get_full_wavelength_range");
            Console.WriteLine(string.Format("Wavelength range: {0:F2} ~ {1:F2} nm",
                rngStart, rngEnd));

            // Both arrays are sized by the reported pixel count. When that count is zero, the
            // arrays are empty and the print loops do nothing.
            double[] wavelengths = new double[wlCount];
            Require(brisatec_direct_get_full_wavelength_data(wavelengths, wlCount),
                "get_full_wavelength_data");

            // 设置积分时间
            uint curTime = 0;
            Require(brisatec_direct_get_integration_time(ref curTime), "get_integration_time");
            Console.WriteLine(string.Format("Current integration time: {0} us", curTime));
            // A rejected value stops here, before the spectrum is read.
            Require(brisatec_direct_set_integration_time(50000), "set_integration_time"); // 50ms

            // 读取光谱
            ushort[] spectrum = new ushort[wlCount];
            Require(brisatec_direct_get_full_spectrum_data(spectrum, wlCount),
                "get_full_spectrum_data");

            // 打印光谱数据 (前5个 + 后5个)
            Console.WriteLine(string.Format("{0,-6} {1,13} {2,9}",
                "Index", "Wavelength(nm)", "Intensity"));
            Console.WriteLine(string.Format("{0,-6} {1,13} {2,9}",
                "-----", "--------------", "---------"));
            // With 2048 points this prints indices 0 to 4, an ellipsis line, then 2043 to 2047.
            // With 8 points it prints 0 to 4 and then 3 to 7, so indices 3 and 4 appear twice,
            // because the ellipsis line needs more than 10 points.
            for (int i = 0; i < 5 && i < wlCount; i++)
                Console.WriteLine(string.Format("{0,-6} {1,13:F3} {2,9}",
                    i, wavelengths[i], spectrum[i]));
            if (wlCount > 10)
                Console.WriteLine(string.Format("...  (total {0} points)", wlCount));
            for (int i = (wlCount > 5 ? wlCount - 5 : 0); i < wlCount; i++)
                Console.WriteLine(string.Format("{0,-6} {1,13:F3} {2,9}",
                    i, wavelengths[i], spectrum[i]));

            // 设置目标范围 (400 ~ 800 nm)
            if (rngStart < 400 && rngEnd > 800)
            {
                Require(brisatec_direct_set_selected_wavelength_range(400, 800),
                    "set_selected_range");
                var range = new BrisatecDirectSelectedWavelengthRange();
                Require(brisatec_direct_get_selected_wavelength_range(ref range),
                    "get_selected_range");
                Console.WriteLine(string.Format("Selected: pixels {0}..{1}, count={2}",
                    range.start_pixel, range.end_pixel, range.count));
            }

            // The device is closed here on the normal path. A failure anywhere above skips this
            // line, and the catch block closes the device instead.
            brisatec_direct_close_device();
            Console.WriteLine("Done.");
            WaitExit();
        }
        catch (Exception ex)
        {
            // This catch block also receives runtime failures, such as a missing DLL on the first
            // native call, and not only the nonzero status codes raised by Require.
            if (opened)
                brisatec_direct_close_device();
            Console.WriteLine(string.Format("Error: {0}", ex.Message));
            WaitExit();
        }
    }
}
