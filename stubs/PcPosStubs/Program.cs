// Starts the stand-ins on this machine: the POS terminal (TCP, serial, UDP announcements) and the
// replacement IBAN web service. Options: --tcp-port, --serial, --announce-port, --serial-no,
// --terminal-id, --merchant-id, --merchant-name, --balance, --delay, --iban-port, --accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PcPosStubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

            var terminal = new PosTerminal
            {
                SerialNo = Option("serial-no", "pos0000000000001"),
                TerminalId = Option("terminal-id", "13000001"),
                MerchantId = Option("merchant-id", "000000111222333"),
                MerchantName = Option("merchant-name", "Shop 1"),
                Balance = long.Parse(Option("balance", "1000000")),
                CustomerDelay = int.Parse(Option("delay", "300"))
            };
            terminal.StartTcp(int.Parse(Option("tcp-port", "8888")));
            Console.WriteLine("Terminal stand-in on 127.0.0.1:" + terminal.TcpPort);
            if (options.ContainsKey("serial"))
            {
                terminal.StartSerial(options["serial"]);
                Console.WriteLine("Terminal stand-in on " + options["serial"]);
            }
            if (options.ContainsKey("announce-port"))
            {
                terminal.StartAnnouncing(int.Parse(options["announce-port"]));
                Console.WriteLine("Announcing to 127.0.0.1:" + options["announce-port"]);
            }
            if (options.ContainsKey("iban-port"))
            {
                var service = new IbanService(Option("accounts", Path.Combine(AppContext.BaseDirectory, "accounts.csv")));
                service.Start(int.Parse(options["iban-port"]));
                Console.WriteLine("IBAN web service replacement on " + service.Url);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
