// Finds a terminal on the network by UDP, runs a sale for the amount given on the command line,
// then prints the result and the terminal's last transactions.
// Usage: dotnet run --project example/PcPosExample -- AMOUNT [UDP_PORT]
using System;
using System.Linq;
using PcPosDll;

var amount = args.Length > 0 ? args[0] : "10000";
var udpPort = args.Length > 1 ? int.Parse(args[1]) : 1025;

var device = new PcPosDiscovery().SearchPcPos(udpPort, 3000).Result.FirstOrDefault();
if (device == null)
{
    Console.WriteLine("No terminal answered on UDP port " + udpPort + ".");
    return 1;
}
Console.WriteLine($"Found terminal {device.TerminalId} of {device.MerchantName} at {device.IpAdress}:{device.Port}");

using var pos = new PcPosBusiness
{
    Ip = device.IpAdress,
    Port = int.Parse(device.Port),
    ConnectionType = PcPosConnectionType.Lan,
    RetryTimeOut = new[] { 5000, 5000, 5000 },
    ResponseTimeout = new[] { 180000, 5000, 5000 },
    Amount = amount
};
var sale = pos.SyncSaleTransaction();
Console.WriteLine($"Sale: status {sale.PcPosStatusCode}, response code {sale.ResponseCode}, amount {sale.Amount}, card {sale.CardNo}, RRN {sale.Rrn}, {sale.TransactionDate} {sale.TransactionTime}");

var logs = pos.SyncLastTransactions();
Console.WriteLine($"Last transactions (status {logs.PcPosStatusCode}):");
foreach (var log in logs.Logs)
    Console.WriteLine($"  {log.TransactionDate} {log.TransactionTime} #{log.TransactionNo} {log.ResponseCode} {log.Amount} {log.CardNo}");
return sale.ResponseCode == "00" ? 0 : 2;
