// Builds one Hamilton PSD and one Keyto PSD command line and prints them.
using ObriRix.IoTDevice.Builder;
using ObriRix.IoTDevice.Client.Hamilton.PSD;
using ObriRix.IoTDevice.Enums.KeyTo;

var hamilton = HamiltonPSDCMDBuilder.New('1', 0.6);
hamilton.InitCMD(InitValvePosition.Left)
    .SwitchValveInput(1)
    .Loop(b => b.SuckSyrRel(300).DispSyrRel(300), 2)
    .ExecuteCommand();
Console.WriteLine($"Hamilton PSD: {hamilton.CommandBuilder}");

var keyto = KeytoPSDCMDBBuilder.New();
keyto.InitValveAndPistonCommand(KeytoSwitchType.CW, 6)
    .SwitchValveInputPortCommand(2)
    .MovePistonAbsPosCommand(1200)
    .ExecuteCommand();
Console.WriteLine($"Keyto PSD: {keyto.CommandBuilder}");
