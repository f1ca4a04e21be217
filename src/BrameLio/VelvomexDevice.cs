using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrameLio
{
    public partial class VelvomexDevice
    {
        /// <summary>
        /// Stays null until an interface is opened, and is set back to null by DisconnectDevice.
        /// </summary>
        unsafe private void* MyWinUSBInterfaceHandle;  // WINUSB接口句柄
        unsafe private void* MyDeviceHandle; // 设备句柄
        // 设备接口GUID
        private static readonly Guid MyDeviceInterfaceGuid = new Guid("6f1c2b8e-4d3a-4e59-9a7b-2c5d8e0f1a36");
        private bool checkProgram1;

        private bool TRB;

        private byte firmDeviceID;

        // --------------------
        // 设备参数
        // --------------------
        private string stringDeviceName;
        private string stringDeviceForm;
        private string stringDeviceType;
        private string stringDeviceConnect;
        private string stringDeviceLine;
        private string stringDeviceVersion;

        private uint deviceID;
        private uint deviceNumStart;
        private uint deviceTimeAtConnect;

        /// <summary>
        /// Both handles start null so that DisconnectDevice skips releasing anything before a
        /// connection exists.
        /// </summary>
        public unsafe VelvomexDevice()
        {
            MyDeviceHandle = null;
            MyWinUSBInterfaceHandle = null;
            ClearDeviceParam();
            checkProgram1 = false;
            TRB = false;
        }

        // 清除设备连接参数
        private void ClearDeviceParam()
        {
            // "No" is the placeholder every getter returns while no device data has been read.
            stringDeviceName = "No";
            stringDeviceForm = "No";
            stringDeviceType = "No";
            stringDeviceConnect = "No";
            stringDeviceLine = "No";
            stringDeviceVersion = "No";

            deviceID = 0;
            deviceNumStart = 0;
            deviceTimeAtConnect = 0;
            firmDeviceID = 0;
        }

        // 得到本动态库版本
        public string GetInterfaceVersion()
        {
            return "1.03";
        }

        // 得到设备名称
        public string GetDeviceName()
        {
            return stringDeviceName;
        }

        // 得到设备编程形式
        public string GetDeviceForm()
        {
            return stringDeviceForm;
        }

        // 得到设备固件型号
        public string GetDeviceType()
        {
            return stringDeviceType;
        }

        // 得到设备连接方式
        public string GetDeviceConnect()
        {
            return stringDeviceConnect;
        }

        public string GetDeviceLine()
        {
            return stringDeviceLine;
        }

        // 得到设备固件版本
        public string GetDeviceVersion()
        {
            return stringDeviceVersion;
        }

        // 得到设备编号
        public string GetDeviceID()
        {
            return deviceID.ToString();
        }

        // 得到设备启动数目
        public string GetDeviceBooting()
        {
            return deviceNumStart.ToString();
        }

        /// <summary>
        /// Divides the raw count by 36 for hours, and takes the remainder times 60 over 36 for
        /// minutes. For example, 100 gives 2 hours and 28*60/36 = 46, so the result is "2h 46min".
        /// </summary>
        public string GetDeviceTime()
        {
            return deviceTimeAtConnect / 36 + "h " + deviceTimeAtConnect % 36 * 60 / 36 + "min";
        }

        // 保护单片机
        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnableProtect()
        {
            return SetTempProtect(1);
        }

        // 解除保护
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisableProtect()
        {
            return SetTempProtect(0);
        }

        // 设备复位
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeviceRestart()
        {
            // Option 2 restarts the device, after which the current handles are released, but only
            // if the command succeeded.
            bool flag = DeviceMenu(2);
            if (flag)
            {
                flag = DisconnectDevice();
            }

            return flag;
        }

        // 设备上电
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeviceON()
        {
            return DeviceMenu(1);
        }

        // 设备下电
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeviceOFF()
        {
            return DeviceMenu(0);
        }

        // 设备菜单 (0 下电, 1 上电, 2 复位)
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool DeviceMenu(int option)
        {
            byte answer;
            return SendCommand(0x02, (byte)option, &answer, 1) != 0;
        }

        // 设置单片机保护 (1 保护, 0 解除)
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool SetTempProtect(int option)
        {
            byte answer;
            return SendCommand(0x03, (byte)option, &answer, 1) != 0;
        }

        // 连接设备
        /// <summary>
        /// Opens the first present interface of the device's GUID and reads its parameters. The
        /// handles are kept once both are open; if the parameters can't be read, the connection is
        /// closed again and the call reports failure.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool ConnectDevice()
        {
            Guid guid = MyDeviceInterfaceGuid;
            void* invalidHandle = (void*)(nint)(-1);
            void* device = invalidHandle;
            void* deviceInfo = Module1.SetupDiGetClassDevs((_GUID*)&guid, null, null, 0x12); // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            if (deviceInfo == invalidHandle)
            {
                return false;
            }

            _SP_DEVICE_INTERFACE_DATA interfaceData = default;
            interfaceData.cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
            uint size = 0;
            if (Module1.SetupDiEnumDeviceInterfaces(deviceInfo, null, (_GUID*)&guid, 0, &interfaceData) != 0)
            {
                Module1.SetupDiGetDeviceInterfaceDetail(deviceInfo, &interfaceData, null, 0, &size, null);
                var detail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_W*)Module1.malloc(size);
                if (detail != null)
                {
                    detail->cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DETAIL_DATA_W);
                    if (Module1.SetupDiGetDeviceInterfaceDetail(deviceInfo, &interfaceData, detail, size, null, null) != 0)
                    {
                        // GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING,
                        // FILE_ATTRIBUTE_NORMAL | FILE_FLAG_OVERLAPPED
                        device = Module1.CreateFileW(detail->DevicePath, 0xC0000000, 3, null, 3, 0x40000080, null);
                    }

                    Module1.free(detail);
                }
            }

            Module1.SetupDiDestroyDeviceInfoList(deviceInfo);
            if (device == invalidHandle)
            {
                return false;
            }

            void* winUsb = null;
            if (Module1.WinUsb_Initialize(device, &winUsb) == 0)
            {
                Module1.CloseHandle(device);
                return false;
            }

            MyDeviceHandle = device;
            MyWinUSBInterfaceHandle = winUsb;

            byte* answer = stackalloc byte[4096];
            uint length = SendCommand(0x01, 0, answer, 4096);
            string[] field = (length == 0 ? "" : Encoding.UTF8.GetString(answer + 1, (int)length - 1)).Split('\n', StringSplitOptions.TrimEntries);
            if (field.Length < 10 || !uint.TryParse(field[6], out deviceID) || !uint.TryParse(field[7], out deviceNumStart)
                || !uint.TryParse(field[8], out deviceTimeAtConnect) || !byte.TryParse(field[9], out firmDeviceID))
            {
                DisconnectDevice();
                return false;
            }

            stringDeviceName = field[0];
            stringDeviceForm = field[1];
            stringDeviceType = field[2];
            stringDeviceConnect = field[3];
            stringDeviceLine = field[4];
            stringDeviceVersion = field[5];
            return true;
        }

        // 关闭连接
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool DisconnectDevice()
        {
            // Starts false, so with no handles nothing is freed and the call reports
            // failure.
            bool flag = false;
            try
            {
                // The WinUSB interface is freed before its device handle is closed, and the device
                // handle is closed even if freeing the interface failed.
                if (MyWinUSBInterfaceHandle != null)
                {
                    flag = (Module1.WinUsb_Free(MyWinUSBInterfaceHandle) != 0);
                }

                if (MyDeviceHandle != null)
                {
                    flag = (Module1.CloseHandle(MyDeviceHandle) != 0) && flag;
                }
            }
            catch (AccessViolationException)
            {
                flag = false;
            }

            // Released or not, the handles are never released again.
            MyWinUSBInterfaceHandle = null;
            MyDeviceHandle = null;

            // Cached parameters are cleared only on full success, so after a failure the getters
            // still return the last values read.
            if (flag)
            {
                ClearDeviceParam();
                checkProgram1 = false;
            }

            return flag;
        }

        /// <summary>
        /// Writes the packet {code, option} to the OUT pipe 0x01 and reads the answer from the IN pipe
        /// 0x81. The device acknowledges a command by echoing its code as the answer's first byte.
        /// Codes: 0x01 asks for the parameters, which follow the echo as text, one a line in the order
        /// that ClearDeviceParam() clears them; 0x02 is DeviceMenu (option 0 off, 1 on, 2 restart);
        /// 0x03 is SetTempProtect (option 1 protect, 0 release). Returns the answer's length, or 0 when
        /// a transfer fails or the answer does not acknowledge the command.
        /// </summary>
        unsafe private uint SendCommand(byte code, byte option, byte* answer, uint size)
        {
            byte* packet = stackalloc byte[] { code, option };
            uint length = 0;
            if (Module1.WinUsb_WritePipe(MyWinUSBInterfaceHandle, 0x01, packet, 2, &length, null) == 0
                || Module1.WinUsb_ReadPipe(MyWinUSBInterfaceHandle, 0x81, answer, size, &length, null) == 0
                || length == 0 || answer[0] != code)
            {
                return 0;
            }

            return length;
        }
    }
}
