// Stand-in for the FLI server, the maker's separate program: it serves IFliCallback over .NET Remoting
// at tcp://localhost:47251/FliServer, the endpoint of ScsServiceDriverBase, prints each call it gets,
// and runs until it is stopped.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using FLI.Server.Contracts;

internal class FliServer : MarshalByRefObject, IFliCallback
{
    public void ConnectFilterWheel(bool connected) => Print($"ConnectFilterWheel({connected})");

    public void SetFilterWheelAvailable(bool available) => Print($"SetFilterWheelAvailable({available})");

    public void SetFilterWheelNames(string[] names) => Print($"SetFilterWheelNames({string.Join(", ", names)})");

    public void SetFilterWheelPos(int position) => Print($"SetFilterWheelPos({position})");

    public override object InitializeLifetimeService() => null;

    private static void Print(string call) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {call}");

    private static void Main()
    {
        var properties = new Hashtable { ["port"] = 47251, ["bindTo"] = "127.0.0.1" };
        ChannelServices.RegisterChannel(new TcpServerChannel(properties, null), false);
        RemotingServices.Marshal(new FliServer(), "FliServer");
        Console.WriteLine("FLI server stand-in listening on tcp://localhost:47251/FliServer");
        Thread.Sleep(Timeout.Infinite);
    }
}
