// Runs the simulator's scene on the stand-in player, in a thread of its own, and talks to it as an agent does: over UDP on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The scripts keep static singletons: one player at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class Simulator : IDisposable
{
    public const int ObservationLength = 751;

    /// <summary>
    /// A background thread cannot keep the test process alive if the player hangs.
    /// </summary>
    readonly Thread player = new Thread(SimulatorScene.Run) { IsBackground = true };
    readonly UdpClient client = new UdpClient();

    // Starts the player, reads the port it prints, inits it and waits for its first frame.
    public Simulator()
    {
        var log = new StringWriter();
        var output = TextWriter.Synchronized(log);
        // Console.SetOut is process-wide, and the player thread writes while this thread reads;
        // locking on the synchronized wrapper keeps writes out while the log is read.
        Console.SetOut(output);
        player.Start();
        // Polls every 20 ms for up to 10 s.
        for (var waited = 0; Port == 0 && waited < 10000; waited += 20)
        {
            Thread.Sleep(20);
            lock (output)
            {
                var bound = Regex.Match(log.ToString(), @"bound to port (\d+)");
                Port = bound.Success ? int.Parse(bound.Groups[1].Value) : 0;
            }
        }
        client.Connect("127.0.0.1", Port);
        // With a timeout, Receive throws instead of blocking forever on a lost reply.
        client.Client.ReceiveTimeout = 10000;
        Assert.Equal("ack", Ask("init"));
        // init is answered from Environment.Start; an answer from its Update comes after every other Start (RequestsPool fills its pool there).
        Assert.Equal("9", Ask("action_space_n"));
    }

    public int Port { get; }

    public byte[] Send(string command)
    {
        Post(command);
        IPEndPoint from = null;
        return client.Receive(ref from);
    }

    public string Ask(string command)
    {
        return Encoding.ASCII.GetString(Send(command));
    }

    public float[] Reset()
    {
        var reply = Send("reset");
        // Four bytes per float: 751 floats are 3004 bytes.
        Assert.Equal(ObservationLength * 4, reply.Length);
        return Floats(reply, ObservationLength);
    }

    public (float[] observation, float reward, float terminal, string info) Step(int action)
    {
        var reply = Send("step " + action);
        // A step reply is the observation, the reward and terminal, then the info text in ASCII
        // after 753 × 4 = 3012 bytes.
        var floats = Floats(reply, ObservationLength + 2);
        var infoStart = floats.Length * 4;
        return (floats[..ObservationLength], floats[ObservationLength], floats[ObservationLength + 1], Encoding.ASCII.GetString(reply, infoStart, reply.Length - infoStart));
    }

    public bool Ended(int milliseconds)
    {
        return player.Join(milliseconds);
    }

    public void Dispose()
    {
        // Close is sent only to a player that is still running, and no reply is awaited.
        if (player.IsAlive)
        {
            Post("close");
            player.Join(10000);
        }
        client.Dispose();
    }

    void Post(string command)
    {
        var data = Encoding.ASCII.GetBytes(command);
        client.Send(data, data.Length);
    }

    static float[] Floats(byte[] data, int count)
    {
        var floats = new float[count];
        // Copies raw bytes in this machine's byte order and takes only count floats, leaving any
        // text that follows them.
        Buffer.BlockCopy(data, 0, floats, 0, count * 4);
        return floats;
    }
}
