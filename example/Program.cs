// The client's part, as an imaging program would do it: create the driver, connect, move, disconnect.
// Arguments: the slots to move to, in order; "setup" opens the setup dialog.
using System;
using System.Threading;
using ASCOM.FLI;

internal static class Program
{
    private static void Main(string[] args)
    {
        using (var wheel = new FilterWheel())
        {
            Console.WriteLine($"{wheel.Name}: {wheel.Description}");
            Console.WriteLine($"{wheel.DriverInfo}, driver {wheel.DriverVersion}, interface {wheel.InterfaceVersion}");
            Console.WriteLine("Actions: " + string.Join(", ", wheel.SupportedActions.ToArray()));
            // Asked before connecting: the answer lists the wheels found, separated by semicolons,
            // e.g. flifil0;flifil1.
            Console.WriteLine("Wheels: " + wheel.Action("GetDeviceNames", ""));

            wheel.Connected = true;
            Console.WriteLine("Connected: " + wheel.Connected);
            Console.WriteLine("Names: " + string.Join(", ", wheel.Names));
            Console.WriteLine("Focus offsets: " + string.Join(", ", wheel.FocusOffsets));
            Console.WriteLine("Position: " + wheel.Position);
            foreach (var arg in args)
            {
                if (arg == "setup")
                {
                    wheel.SetupDialog();
                    continue;
                }
                // Any argument other than "setup" must parse as a short, or Parse throws and the
                // program ends; a slot out of range is rejected by the driver.
                wheel.Position = short.Parse(arg);
                short position;
                // Setting Position returns before the wheel arrives, and Position reads -1 during
                // the move, so this polls every 100 ms until it gives the slot.
                while ((position = wheel.Position) == -1)
                {
                    Thread.Sleep(100);
                }
                Console.WriteLine("Position: " + position);
            }

            wheel.Connected = false;
            Console.WriteLine("Connected: " + wheel.Connected);
        }
    }
}
