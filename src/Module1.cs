/*
 * Declares the native Windows calls that VelvomexDevice uses to find, open, drive and close the
 * USB device. SetupDiGetClassDevs yields a device set, SetupDiEnumDeviceInterfaces and
 * SetupDiGetDeviceInterfaceDetail turn it into a device path, and CreateFileW opens that path.
 * WinUsb_Initialize then wraps the file handle, WinUsb_WritePipe and WinUsb_ReadPipe carry
 * commands and answers, and WinUsb_Free and CloseHandle release both handles in that order.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

/// <summary>
/// Most calls here return a Win32 BOOL as int, so callers test the result against zero and read
/// nonzero as success.
/// </summary>
internal class Module1
{
    // 设备相关API
    [DllImport("winusb.dll", CharSet = CharSet.Unicode, EntryPoint = "WinUsb_Initialize", ExactSpelling = false)]
    public static extern unsafe int WinUsb_Initialize(void* DeviceHandle, void** InterfaceHandle);

    /// <summary>
    /// ConnectDevice calls this twice: first with a null buffer and size 0, only to learn
    /// RequiredSize, then with a malloc'd block of that size. Its cbSize is set to the fixed struct
    /// size, not the allocated size.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceInterfaceDetail", ExactSpelling = false)]
    public static extern unsafe int SetupDiGetDeviceInterfaceDetail(void* DeviceInfoSet, _SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData, _SP_DEVICE_INTERFACE_DETAIL_DATA_W* DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, uint* RequiredSize, _SP_DEVINFO_DATA* DeviceInfoData);

    /// <summary>
    /// It works on a device information element (_SP_DEVINFO_DATA), not on an interface element.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryProperty", ExactSpelling = false)]
    public static extern unsafe int SetupDiGetDeviceRegistryProperty(void* DeviceInfoSet, _SP_DEVINFO_DATA* DeviceInfoData, uint Property, uint* PropertyRegDataType, byte* PropertyBuffer, uint PropertyBufferSize, uint* RequiredSize);

    /// <summary>
    /// MemberIndex counts from 0, and a zero return ends the enumeration.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiEnumDeviceInfo", ExactSpelling = false)]
    public static extern unsafe int SetupDiEnumDeviceInfo(void* DeviceInfoSet, uint MemberIndex, _SP_DEVINFO_DATA* DeviceInfoData);

    /// <summary>
    /// Call once per set returned by SetupDiGetClassDevs, after the last use of any data taken
    /// from it.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiDestroyDeviceInfoList", ExactSpelling = false)]
    public static extern unsafe int SetupDiDestroyDeviceInfoList(void* DeviceInfoSet);

    /// <summary>
    /// ConnectDevice passes no device element and MemberIndex 0, so only the first present
    /// interface of the GUID is opened.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiEnumDeviceInterfaces", ExactSpelling = false)]
    public static extern unsafe int SetupDiEnumDeviceInterfaces(void* DeviceInfoSet, _SP_DEVINFO_DATA* DeviceInfoData, _GUID* InterfaceClassGuid, uint MemberIndex, _SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData);

    /// <summary>
    /// Returns a device information set that must be released with SetupDiDestroyDeviceInfoList.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevs", ExactSpelling = false)]
    public static extern unsafe void* SetupDiGetClassDevs(_GUID* ClassGuid, char* Enumerator, HWND__* hwndParent, uint Flags);

    /// <summary>
    /// This releases the handle that WinUsb_Initialize filled in. The file handle under it still
    /// needs CloseHandle.
    /// </summary>
    [DllImport("winusb.dll", CharSet = CharSet.Unicode, EntryPoint = "WinUsb_Free", ExactSpelling = false)]
    public static extern unsafe int WinUsb_Free(void* InterfaceHandle);

    /// <summary>
    /// Pipe 0x81 has the high bit set, which marks an IN endpoint. LengthTransferred receives the
    /// byte count that SendCommand returns.
    /// </summary>
    [DllImport("winusb.dll", CharSet = CharSet.Unicode, EntryPoint = "WinUsb_ReadPipe", ExactSpelling = false)]
    public static extern unsafe int WinUsb_ReadPipe(void* InterfaceHandle, byte PipeID, byte* Buffer, uint BufferLength, uint* LengthTransferred, _OVERLAPPED* Overlapped);

    /// <summary>
    /// Pipe 0x01 is the OUT endpoint that carries SendCommand's two-byte packet.
    /// </summary>
    [DllImport("winusb.dll", CharSet = CharSet.Unicode, EntryPoint = "WinUsb_WritePipe", ExactSpelling = false)]
    public static extern unsafe int WinUsb_WritePipe(void* InterfaceHandle, byte PipeID, byte* Buffer, uint BufferLength, uint* LengthTransferred, _OVERLAPPED* Overlapped);

    [DllImport("kernel32.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint dwMilliseconds);

    /// <summary>
    /// On failure this returns INVALID_HANDLE_VALUE, not null, which is why ConnectDevice compares
    /// against (void*)-1.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void free(void* memblock);

    /// <summary>
    /// A null result means the allocation failed; ConnectDevice checks for it and hands the block
    /// back through free.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint size);

    [DllImport("kernel32.dll", EntryPoint = "GetLastError", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", EntryPoint = "??2@YAPAXI@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe void* @new(uint size);

    /// <summary>
    /// DisconnectDevice combines this result with WinUsb_Free's, so it reports success only if both
    /// calls succeed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe int CloseHandle(void* hObject);
}
