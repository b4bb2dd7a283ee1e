// The library's one short example: dotnet run --project example -- tcp://127.0.0.1:5560
using System;
using System.Text;
using CozyMQFramework;

// The address book endpoint is the first argument if one is given, else loopback port 5560.
string sAddressBook = args.Length > 0 ? args[0] : "tcp://127.0.0.1:5560";
cozyMain main = new cozyMain("Example", sAddressBook);
main.SetLogPathAndLevel("example.log", cozyMain.LogLevel.DEBUG);

CozyDeviceCallback device = new CozyDeviceCallback();
// A false return ends the program with exit code 1 before anything is registered or sent.
if (!main.AddDevice("BROKER", "BROKER", device))
{
    Console.WriteLine("could not connect to BROKER through the address book at " + sAddressBook);
    return 1;
}
// _device_endpoint holds the endpoint that CozyDevice.Connect last tried.
Console.WriteLine("device BROKER connected to " + main.getDevice("BROKER")._device_endpoint);

// The handler needs main set, since OnMsgNotify sends its answers through it.
device.AddReqSCBmap("TIME", new TimeService { main = main });
main.AddRegistration("BROKER", "TIME");
Console.WriteLine("registered the service TIME");

main.AddSubscription("BROKER", new[] { "NEWS", "*" });
Console.WriteLine("subscribed to NEWS/*");

main.SendElseMessage("BROKER", new[] { "NEWS", "UK" }, Encoding.ASCII.GetBytes("hello"));
Console.WriteLine("sent an else message to NEWS/UK");

main.SendRequest("BROKER", "TIME", Encoding.ASCII.GetBytes("what time is it?"));
Console.WriteLine("sent a request to TIME");

main.BeginBatchSend("BROKER");
for (int i = 1; i <= 3; i++)
    main.SendElseMessage("BROKER", new[] { "NEWS", "BATCH" }, Encoding.ASCII.GetBytes("batch " + i));
main.EndBatchSend("BROKER");
Console.WriteLine("sent a batch of 3 else messages");

main.CozyStart(new CozyCallback(), "LICENSE");
Console.WriteLine(main.bLicenseCheck ? "licence accepted: the receive loop runs" : "licence refused: the receive loop does not start");

main.cozy_closure();
Console.WriteLine("closed the subscriptions");
return 0;

//answers each TIME request with the time, then the end of the response
class TimeService : CozyServiceCallback
{
    public cozyMain main;

    public override void OnMsgNotify()
    {
        // GetRange(0, MsgCount - 2) passes the first MsgCount - 2 entries of lMsg, so with
        // MsgCount 4 it passes entries 0 and 1.
        main.SendResponse("BROKER", "TIME", Encoding.ASCII.GetBytes(DateTime.Now.ToString("T")), lMsg.GetRange(0, MsgCount - 2));
        // The end of the response carries an empty payload and the same leading frames as the
        // response.
        main.SendEndResponse("BROKER", "TIME", new byte[0], lMsg.GetRange(0, MsgCount - 2));
    }
}
