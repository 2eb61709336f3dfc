// Stand-in for a Kafka broker, which cannot be installed here. The broker itself is librdkafka's
// built-in mock cluster (from the librdkafka.redist package); this program starts it and puts a
// short relay in front of it. The relay passes every request through, except that it adds
// CreateTopics to the ApiVersions reply and answers CreateTopics itself through
// rd_kafka_mock_topic_create, which the mock does not do on its own.
// Usage: dotnet KafkaBroker.dll [port]   (prints the bootstrap address, then runs until killed)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    private const string Lib = "librdkafka";
    private const short ApiVersionsKey = 18;
    private const short CreateTopicsKey = 19;

    [DllImport(Lib)] private static extern IntPtr rd_kafka_conf_new();
    [DllImport(Lib)] private static extern IntPtr rd_kafka_new(int type, IntPtr conf, StringBuilder errstr, UIntPtr errstrSize);
    [DllImport(Lib)] private static extern IntPtr rd_kafka_mock_cluster_new(IntPtr rk, int brokerCount);
    [DllImport(Lib)] private static extern IntPtr rd_kafka_mock_cluster_bootstraps(IntPtr cluster);
    [DllImport(Lib)] private static extern int rd_kafka_mock_topic_create(IntPtr cluster, string topic, int partitions, int replicationFactor);
    [DllImport(Lib)] private static extern void rd_kafka_mock_broker_set_host_port(IntPtr cluster, int brokerId, string host, int port);
    [DllImport(Lib)] private static extern void rd_kafka_mock_group_initial_rebalance_delay_ms(IntPtr cluster, int delayMs);
    [DllImport(Lib)] private static extern void rd_kafka_mock_set_controller_id(IntPtr cluster, int controllerId);

    private static IntPtr _cluster;
    private static readonly HashSet<string> Topics = new HashSet<string>();

    private static void Main(string[] args)
    {
        NativeLibrary.SetDllImportResolver(typeof(Program).Assembly, Resolve);
        var errors = new StringBuilder(512);
        var producer = rd_kafka_new(0, rd_kafka_conf_new(), errors, (UIntPtr)errors.Capacity);
        if (producer == IntPtr.Zero)
            throw new InvalidOperationException(errors.ToString());
        _cluster = rd_kafka_mock_cluster_new(producer, 1);
        rd_kafka_mock_group_initial_rebalance_delay_ms(_cluster, 0);
        rd_kafka_mock_set_controller_id(_cluster, 1);
        var mock = Marshal.PtrToStringAnsi(rd_kafka_mock_cluster_bootstraps(_cluster)).Split(',')[0];
        var mockPort = int.Parse(mock.Substring(mock.LastIndexOf(':') + 1));

        var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        rd_kafka_mock_broker_set_host_port(_cluster, 1, "127.0.0.1", port);
        Console.WriteLine("127.0.0.1:" + port);
        Console.Out.Flush();

        while (true)
        {
            var client = listener.AcceptTcpClient();
            _ = Task.Run(() => Relay(client, mockPort));
        }
    }

    /// <summary>
    /// Debian's x64 lacks the SASL library that the plain librdkafka.so needs, so the package's
    /// CentOS 8 build is tried as well.
    /// </summary>
    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != Lib)
            return IntPtr.Zero;
        var rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
        foreach (var file in new[] { "librdkafka.so", "centos8-librdkafka.so" })
        {
            if (NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native", file), out var handle))
                return handle;
        }
        return IntPtr.Zero;
    }

    private static async Task Relay(TcpClient client, int mockPort)
    {
        using (client)
        using (var upstream = new TcpClient())
        {
            await upstream.ConnectAsync(IPAddress.Loopback, mockPort);
            var toClient = client.GetStream();
            var toMock = upstream.GetStream();
            var clientLock = new SemaphoreSlim(1, 1);
            var apiVersions = new ConcurrentDictionary<int, short>();

            var requests = Task.Run(async () =>
            {
                byte[] frame;
                while ((frame = await ReadFrame(toClient)) != null)
                {
                    var apiKey = ReadInt16(frame, 0);
                    var version = ReadInt16(frame, 2);
                    var correlationId = ReadInt32(frame, 4);
                    if (apiKey == CreateTopicsKey)
                        await WriteFrame(toClient, clientLock, CreateTopics(frame, version, correlationId));
                    else
                    {
                        if (apiKey == ApiVersionsKey)
                            apiVersions[correlationId] = version;
                        await WriteFrame(toMock, null, frame);
                    }
                }
            });
            var responses = Task.Run(async () =>
            {
                byte[] frame;
                while ((frame = await ReadFrame(toMock)) != null)
                {
                    if (apiVersions.TryRemove(ReadInt32(frame, 0), out var version))
                        frame = AddCreateTopics(frame, version);
                    await WriteFrame(toClient, clientLock, frame);
                }
            });
            try
            {
                await Task.WhenAny(requests, responses);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Adds CreateTopics versions 0 to 4 to an ApiVersions reply (header v0: the correlation id,
    /// then the body; from version 3 on the array is compact and entries carry tagged fields).
    /// </summary>
    private static byte[] AddCreateTopics(byte[] frame, short version)
    {
        var pos = 4;
        if (ReadInt16(frame, pos) != 0)
            return frame;
        pos += 2;
        var flexible = version >= 3;
        var countStart = pos;
        int count;
        if (flexible)
            count = (int)ReadUVarint(frame, ref pos) - 1;
        else
        {
            count = ReadInt32(frame, pos);
            pos += 4;
        }
        var countEnd = pos;
        for (var i = 0; i < count; i++)
        {
            if (ReadInt16(frame, pos) == CreateTopicsKey)
                return frame;
            pos += 6;
            if (flexible)
                SkipTaggedFields(frame, ref pos);
        }
        var output = new MemoryStream();
        output.Write(frame, 0, countStart);
        if (flexible)
            WriteUVarint(output, (uint)count + 2);
        else
            WriteInt32(output, count + 1);
        output.Write(frame, countEnd, pos - countEnd);
        WriteInt16(output, CreateTopicsKey);
        WriteInt16(output, 0);
        // Versions 0 to 4 are always advertised, whatever the client asked for; newer CreateTopics
        // versions are never offered, unlike a current Kafka broker.
        WriteInt16(output, 4);
        if (flexible)
            output.WriteByte(0);
        output.Write(frame, pos, frame.Length - pos);
        return output.ToArray();
    }

    /// <summary>
    /// Answers a CreateTopics request (versions 0 to 4) by creating each topic in the mock
    /// cluster; a topic created before gets TOPIC_ALREADY_EXISTS (36).
    /// </summary>
    private static byte[] CreateTopics(byte[] frame, short version, int correlationId)
    {
        var pos = 8;
        pos += 2 + Math.Max((int)ReadInt16(frame, pos), 0);
        var results = new List<KeyValuePair<string, short>>();
        var topicCount = ReadInt32(frame, pos);
        pos += 4;
        for (var i = 0; i < topicCount; i++)
        {
            var name = ReadString(frame, ref pos);
            var partitions = ReadInt32(frame, pos);
            var replication = ReadInt16(frame, pos + 4);
            pos += 6;
            var assignments = ReadInt32(frame, pos);
            pos += 4;
            // Manual replica assignments are skipped over; Kafka would use them to place the new
            // partitions.
            for (var a = 0; a < assignments; a++)
                pos += 4 + 4 + 4 * Math.Max(ReadInt32(frame, pos + 4), 0);
            // Topic configs are read past and then dropped, where Kafka applies them to the new
            // topic.
            var configs = ReadInt32(frame, pos);
            pos += 4;
            for (var c = 0; c < configs; c++)
            {
                ReadString(frame, ref pos);
                ReadString(frame, ref pos);
            }
            short error;
            // The timeout is never read, nor, from version 1, the validate_only flag after the
            // topic array. A validate-only request therefore still creates the topics, where Kafka
            // only checks them.
            lock (Topics)
            {
                // Only names created through this relay count as existing, whereas Kafka reports
                // TOPIC_ALREADY_EXISTS for any existing topic. A partition or replication count of
                // zero or less becomes 1, while Kafka from version 4 takes -1 as the broker
                // default.
                error = Topics.Contains(name) ? (short)36
                    : (short)rd_kafka_mock_topic_create(_cluster, name, partitions > 0 ? partitions : 1, replication > 0 ? replication : 1);
                if (error == 0)
                    Topics.Add(name);
            }
            results.Add(new KeyValuePair<string, short>(name, error));
        }

        var output = new MemoryStream();
        WriteInt32(output, correlationId);
        // The throttle time is always 0.
        if (version >= 2)
            WriteInt32(output, 0);
        WriteInt32(output, results.Count);
        foreach (var result in results)
        {
            var name = Encoding.UTF8.GetBytes(result.Key);
            WriteInt16(output, (short)name.Length);
            output.Write(name, 0, name.Length);
            WriteInt16(output, result.Value);
            // The error message is always null, even when the error code is not 0, where Kafka can
            // return text describing the failure.
            if (version >= 1)
                WriteInt16(output, -1);
        }
        return output.ToArray();
    }

    private static async Task<byte[]> ReadFrame(Stream stream)
    {
        var size = new byte[4];
        if (!await ReadExactly(stream, size))
            return null;
        var frame = new byte[ReadInt32(size, 0)];
        return await ReadExactly(stream, frame) ? frame : null;
    }

    private static async Task<bool> ReadExactly(Stream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    private static async Task WriteFrame(Stream stream, SemaphoreSlim gate, byte[] frame)
    {
        var size = new byte[] { (byte)(frame.Length >> 24), (byte)(frame.Length >> 16), (byte)(frame.Length >> 8), (byte)frame.Length };
        if (gate != null)
            await gate.WaitAsync();
        try
        {
            await stream.WriteAsync(size, 0, 4);
            await stream.WriteAsync(frame, 0, frame.Length);
        }
        finally
        {
            gate?.Release();
        }
    }

    private static short ReadInt16(byte[] b, int pos) => (short)((b[pos] << 8) | b[pos + 1]);

    private static int ReadInt32(byte[] b, int pos) => (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];

    private static string ReadString(byte[] b, ref int pos)
    {
        var length = ReadInt16(b, pos);
        pos += 2;
        if (length < 0)
            return null;
        var text = Encoding.UTF8.GetString(b, pos, length);
        pos += length;
        return text;
    }

    private static uint ReadUVarint(byte[] b, ref int pos)
    {
        uint value = 0;
        for (var shift = 0; ; shift += 7)
        {
            var current = b[pos++];
            value |= (uint)(current & 0x7f) << shift;
            if ((current & 0x80) == 0)
                return value;
        }
    }

    private static void SkipTaggedFields(byte[] b, ref int pos)
    {
        var count = ReadUVarint(b, ref pos);
        for (var i = 0; i < count; i++)
        {
            ReadUVarint(b, ref pos);
            pos += (int)ReadUVarint(b, ref pos);
        }
    }

    private static void WriteInt16(Stream s, short v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static void WriteInt32(Stream s, int v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static void WriteUVarint(Stream s, uint v)
    {
        while (v >= 0x80)
        {
            s.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        s.WriteByte((byte)v);
    }
}
