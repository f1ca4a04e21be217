using System;
using System.Runtime.InteropServices;

namespace BrameLio
{
    public partial class VelvomexDevice
    {
        /// <summary>
        /// Stays null until an interface is opened, and is set back to null only by the
        /// constructor.
        /// </summary>
        unsafe private void* MyWinUSBInterfaceHandle;  // WINUSB接口句柄
        unsafe private void* MyDeviceHandle; // 设备句柄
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

        // 关闭连接
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool DisconnectDevice()
        {
            // Starts false, so with no device handle nothing is freed and the call reports
            // failure.
            bool flag = false;
            try
            {
                if (MyDeviceHandle != null)
                {
                    flag = (Module1.CloseHandle(MyDeviceHandle) != 0);
                }

                // WinUsb_Free runs only after CloseHandle has succeeded.
                if (flag && MyWinUSBInterfaceHandle != null)
                {
                    flag = (Module1.WinUsb_Free(MyWinUSBInterfaceHandle) != 0);
                }
            }
            catch (AccessViolationException)
            {
                flag = false;
            }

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
