using System;

// The Windows structures that Module1's imports take, in their Windows layout. Those that the
// library only ever passes as null pointers hold no fields.

internal struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public unsafe fixed byte Data4[8];
}

/// <summary>
/// cbSize must be set to the size of this structure before SetupDiEnumDeviceInterfaces fills it.
/// </summary>
internal struct _SP_DEVICE_INTERFACE_DATA
{
    public uint cbSize;
    public _GUID InterfaceClassGuid;
    public uint Flags;
    public UIntPtr Reserved;
}

/// <summary>
/// cbSize is the size of this fixed part; the buffer around it is as long as RequiredSize says,
/// and DevicePath runs on to its terminating null.
/// </summary>
internal unsafe struct _SP_DEVICE_INTERFACE_DETAIL_DATA_W
{
    public uint cbSize;
    public fixed char DevicePath[1];
}

internal struct _SP_DEVINFO_DATA
{
}

internal struct HWND__
{
}

internal struct _OVERLAPPED
{
}

internal struct _SECURITY_ATTRIBUTES
{
}
