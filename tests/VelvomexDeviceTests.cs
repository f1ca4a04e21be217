/*
 * Checks VelvomexDevice against a device described by a text file of parameter lines in a fixed
 * order: name, form, type, connect, line, version, ID, booting, then two more lines. Attach writes
 * that file and points VELVOMEX_DEVICE at it before building a device, so each test attaches
 * before connecting.
 */
using System.IO;
using System.Runtime.InteropServices;
using BrameLio;
using Xunit;

public class VelvomexDeviceTests
{
    /// <summary>
    /// The process ID keeps parallel test processes apart, and within one process every test reuses
    /// this path.
    /// </summary>
    private static readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "velvomex-" + System.Environment.ProcessId + ".txt");

    // The stand-in in stubs/ reads VELVOMEX_DEVICE with the C library's getenv.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    // Attaches a device whose parameters are these lines, or none when there are none.
    private static VelvomexDevice Attach(params string[] lines)
    {
        // Deleting first means Attach with no lines leaves no file, which the device reads as no
        // device attached.
        File.Delete(DeviceFile);
        if (lines.Length > 0)
        {
            File.WriteAllLines(DeviceFile, lines);
        }

        // The last argument, 1, replaces any path that an earlier test set in this process-wide
        // variable.
        setenv("VELVOMEX_DEVICE", DeviceFile, 1);
        return new VelvomexDevice();
    }

    private static VelvomexDevice AttachSample()
    {
        return Attach("VX-200", "ISP", "C51", "USB", "2", "3.1", "12345", "7", "100", "9");
    }

    /// <summary>
    /// These are the values a device reports while it holds no parameters.
    /// </summary>
    private static void AssertNoParameters(VelvomexDevice device)
    {
        Assert.Equal("No", device.GetDeviceName());
        Assert.Equal("No", device.GetDeviceVersion());
        Assert.Equal("0", device.GetDeviceID());
        Assert.Equal("0h 0min", device.GetDeviceTime());
    }

    [Fact]
    public void WithoutConnectionDisconnectFailsAndParametersStayNo()
    {
        var device = new VelvomexDevice();
        Assert.Equal("1.03", device.GetInterfaceVersion());
        Assert.False(device.DisconnectDevice());
        Assert.False(device.DeviceON());
        AssertNoParameters(device);
    }

    [Fact]
    public void ConnectReadsParametersAndDisconnectClearsThem()
    {
        var device = AttachSample();
        Assert.True(device.ConnectDevice());
        Assert.Equal("VX-200", device.GetDeviceName());
        Assert.Equal("ISP", device.GetDeviceForm());
        Assert.Equal("C51", device.GetDeviceType());
        Assert.Equal("USB", device.GetDeviceConnect());
        Assert.Equal("2", device.GetDeviceLine());
        Assert.Equal("3.1", device.GetDeviceVersion());
        Assert.Equal("12345", device.GetDeviceID());
        Assert.Equal("7", device.GetDeviceBooting());
        Assert.Equal("2h 46min", device.GetDeviceTime());

        Assert.True(device.DisconnectDevice());
        AssertNoParameters(device);
        // Disconnect succeeds once per connection, and after it there is nothing left to close.
        Assert.False(device.DisconnectDevice());
    }

    [Fact]
    public void ConnectFailsWithoutDeviceOrWithUnreadableParameters()
    {
        var device = Attach();
        Assert.False(device.ConnectDevice());
        AssertNoParameters(device);

        // One ID line that is not a number fails the whole connect, and no parameters are kept
        // from the lines that did read.
        device = Attach("VX-200", "ISP", "C51", "USB", "2", "3.1", "not a number", "7", "100", "9");
        Assert.False(device.ConnectDevice());
        AssertNoParameters(device);
        Assert.False(device.DisconnectDevice());
    }

    [Fact]
    public void CommandsRunOnConnectedDeviceAndRestartDisconnects()
    {
        var device = AttachSample();
        Assert.True(device.ConnectDevice());
        Assert.True(device.DeviceON());
        Assert.True(device.EnableProtect());
        Assert.True(device.DisableProtect());
        Assert.True(device.DeviceOFF());
        Assert.True(device.DeviceRestart());
        // After a restart the device is disconnected, just as after DisconnectDevice.
        AssertNoParameters(device);

        // A second disconnect after the restart must not close the handles that another
        // connection has since been given.
        var other = new VelvomexDevice();
        Assert.True(other.ConnectDevice());
        Assert.False(device.DisconnectDevice());
        // Both devices read the same file, and the other connection still works, so the failed
        // disconnect left it untouched.
        Assert.True(other.DeviceON());
        Assert.True(other.DisconnectDevice());
    }
}
