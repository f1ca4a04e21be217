/*
 * Connects to the first device found, prints the interface version and every device parameter,
 * then runs each command and prints its result. The exit code is 1 when no device connects and 0
 * otherwise.
 */
using System;
using BrameLio;

// A caller's part: connect to the device, print its parameters, then run each command.
var device = new VelvomexDevice();
Console.WriteLine("Interface version: " + device.GetInterfaceVersion());
if (!device.ConnectDevice())
{
    Console.WriteLine("ConnectDevice failed: no device found");
    return 1;
}

Console.WriteLine("Name: " + device.GetDeviceName());
Console.WriteLine("Form: " + device.GetDeviceForm());
Console.WriteLine("Type: " + device.GetDeviceType());
Console.WriteLine("Connect: " + device.GetDeviceConnect());
Console.WriteLine("Line: " + device.GetDeviceLine());
Console.WriteLine("Version: " + device.GetDeviceVersion());
Console.WriteLine("ID: " + device.GetDeviceID());
Console.WriteLine("Booting: " + device.GetDeviceBooting());
Console.WriteLine("Time: " + device.GetDeviceTime());
// Commands run only after the parameters are printed, and DeviceRestart goes last because
// afterwards the device holds no connection.
Console.WriteLine("DeviceON: " + device.DeviceON());
Console.WriteLine("EnableProtect: " + device.EnableProtect());
Console.WriteLine("DisableProtect: " + device.DisableProtect());
Console.WriteLine("DeviceOFF: " + device.DeviceOFF());
Console.WriteLine("DeviceRestart: " + device.DeviceRestart());
return 0;
