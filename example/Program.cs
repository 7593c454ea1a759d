/*
 * Drives a motor through the LV8540 library from the command line. It opens the port, runs at the
 * given speed while printing monitor values, and stops. It then switches to torque mode, prints
 * the actual torque, stops and closes.
 */
using System;
using System.Globalization;

// dotnet run --project example -- 5 1500 6.09
// Port number, speed in rpm, torque in N·m.
LV8540.LV8540 drive = new LV8540.LV8540();
if (!drive.Initialize(int.Parse(args[0])))
{
    Console.WriteLine("Initialize failed: COM" + args[0] + " does not open");
    return 1;
}
Console.WriteLine("Control available: " + drive.Get_IsControlAvailable());

drive.Set_SpeedMode();
// InvariantCulture makes a decimal point such as 6.09 parse the same in any locale.
drive.Set_Speed(double.Parse(args[1], CultureInfo.InvariantCulture));
drive.Start_Speed_Forward();
Console.WriteLine("Speed: " + drive.Get_Speed());
Console.WriteLine("Status: " + drive.Get_InverterStatus());
Console.WriteLine("Output current: " + drive.Get_OutputCurrent());
Console.WriteLine("Output voltage: " + drive.Get_OutputVoltage());
Console.WriteLine("Input power: " + drive.Get_InputPower());
drive.Stop_SpeedMode();

drive.Set_TorqueMode();
drive.Set_TorqueMetric(double.Parse(args[2], CultureInfo.InvariantCulture));
drive.Start_Torque();
Console.WriteLine("Torque (N·m): " + drive.Get_TorqueMetricActual());
drive.Stop_TorqueMode();
drive.Close();
return 0;
