// Stand-in for the SCS safety controller and its I/O modules, as the RevInf tools RHHScsInf.exe and RHHIOMInf.exe
// reach them (this program is built under both names). It reads the arguments the executers pass
// (-F domain*256+station, -I module type, -N node.slot or node.unit.slot, -T train, -O output folder, -X, -C, -L)
// and writes SCSRevInf.txt (RHHScsInf) or IORevInf.txt (RHHIOMInf) into the -O folder, in the text form of the tools,
// with the address, node, unit, slot and module type taken from the arguments and fixed device data besides.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RevInfDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            int address = int.Parse(options["-F"]);
            int domain = address / 256;
            int station = address % 256;
            bool module = Assembly.GetEntryAssembly().GetName().Name == "RHHIOMInf";
            var lines = module ? ModuleLines(options["-I"], options["-N"].Split('.'), domain, station) : ControllerLines(domain, station);
            var file = Path.Combine(options["-O"], module ? "IORevInf.txt" : "SCSRevInf.txt");
            File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n");
            return 0;
        }

        private static IEnumerable<string> ControllerLines(int domain, int station)
        {
            yield return string.Format("Station Name    :SCS{0:00}{1:00}", domain, station);
            yield return "Type            :SSC60D";
            yield return string.Format("Address         :{0:00}-{1:00}", domain, station);
            yield return "Revision        :R4.03.00";
            yield return "Status          :Success";
            yield return "POU DB          :2026-11-02 09:15:00";
            yield return "Variable DB     :2026-11-02 09:15:10";
            yield return "System DB       :2026-11-01 17:40:00";
            yield return "Integration DB  :2026-11-02 09:16:00";
            yield return "CPU  Status (L) :Control";
            yield return "CPU  Status (R) :Standby";
            foreach (var side in new[] { "L", "R" })
            {
                yield return string.Empty;
                yield return string.Format("CPU({0}):", side);
                yield return "  Card Type                   :SCP461-51";
                yield return "  Card Style                  :S1";
                yield return string.Format("  Serial No.                  :C{0:00}{1:00}{2}", domain, station, side);
                yield return string.Format("  Control Bus MAC Address (1) :00-00-64-{0:X2}-{1:X2}-{2}1", domain, station, side == "L" ? 0 : 1);
                yield return string.Format("  Control Bus MAC Address (2) :00-00-64-{0:X2}-{1:X2}-{2}2", domain, station, side == "L" ? 0 : 1);
                yield return "  Hardware Revision           :U:1 H:2";
                yield return "  VEHICLE Revision            :R4.03.00";
                yield return "  BOOT Revision               :R1.02";
                yield return "  I/O Co-pro Revision         :R2.01";
            }
        }

        private static IEnumerable<string> ModuleLines(string moduleType, string[] position, int domain, int station)
        {
            yield return string.Format("IOM Model       :{0} S1 R3.02.10", moduleType);
            yield return "Node            :" + position[0];
            if (position.Length == 3)
            {
                yield return "Unit            :" + position[1];
            }
            yield return "Slot            :" + position[position.Length - 1];
            yield return "Type            :" + moduleType;
            yield return string.Format("Serial No.      :M{0:00}{1:00}{2}", domain, station, string.Join("", position));
            yield return "FPGA Revision   :F1.10";
            yield return "Subsystem Name  :SB" + position[0];
            yield return "Revision        :R3.02.10";
            yield return "Base Plate Type :Single";
            yield return "Base Plate Model:SBT4D";
        }
    }
}
