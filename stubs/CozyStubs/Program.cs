// Starts the stand-in servers on loopback: the address book, the broker and the licence server.
// dotnet run --project stubs/CozyStubs -- [--book 5560] [--broker 5570] [--licence 5571] [--lz4] [NAME=tcp://host:port ...]
using System;
using System.Collections.Generic;
using System.Threading;
using CozyStubs;

int iBookPort = 5560, iBrokerPort = 5570, iLicencePort = 5571;
bool bLz4 = false;
Dictionary<string, string> dictEndPoints = new Dictionary<string, string>();

for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--book": iBookPort = int.Parse(args[++i]); break;
        case "--broker": iBrokerPort = int.Parse(args[++i]); break;
        case "--licence": iLicencePort = int.Parse(args[++i]); break;
        case "--lz4": bLz4 = true; break;
        default: dictEndPoints[args[i].Split('=')[0]] = args[i].Split('=')[1]; break;
    }
}

Broker broker = new Broker(iBrokerPort, bLz4);
LicenseServer licenseServer = new LicenseServer(iLicencePort);
broker.Start();
licenseServer.Start();
dictEndPoints.TryAdd("BROKER", "tcp://127.0.0.1:" + broker.iPort);
dictEndPoints.TryAdd("LICENSE", "tcp://127.0.0.1:" + licenseServer.iPort);
new AddressBook(iBookPort, dictEndPoints).Start();

Console.WriteLine("book on tcp://127.0.0.1:" + iBookPort + ", broker on " + dictEndPoints["BROKER"]
    + (bLz4 ? " (lz4)" : "") + ", licence server on " + dictEndPoints["LICENSE"]);
Thread.Sleep(Timeout.Infinite);
