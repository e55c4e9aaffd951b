// Stand-in for the game's relay server: listens on 127.0.0.1 at the port given as its argument
// (33020 by default) and forwards each datagram to every peer it has heard from, the sender too.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

using UdpClient relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 33020));
HashSet<IPEndPoint> peers = new HashSet<IPEndPoint>();
Console.WriteLine("relay on " + relay.Client.LocalEndPoint);
while (true)
{
    IPEndPoint sender = null;
    byte[] data = relay.Receive(ref sender);
    peers.Add(sender);
    Console.WriteLine(sender + ": " + Encoding.UTF8.GetString(data));
    foreach (IPEndPoint peer in peers)
        relay.Send(data, data.Length, peer);
}
