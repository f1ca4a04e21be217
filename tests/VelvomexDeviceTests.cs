using BrameLio;
using Xunit;

public class VelvomexDeviceTests
{
    [Fact]
    public void WithoutConnectionDisconnectFailsAndParametersStayNo()
    {
        var device = new VelvomexDevice();
        Assert.False(device.DisconnectDevice());
        Assert.Equal("No", device.GetDeviceName());
    }
}
