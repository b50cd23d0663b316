// Stand-in for Valheim's socket transport: an ISocket over TCP (length-prefixed packages, non-blocking receive), usable over loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

public class ZSocket : ISocket
{
    private readonly TcpListener m_listener;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly byte[] m_header = new byte[4];
    private byte[] m_data;
    private int m_read;
    private string m_hostName = "";
    // Server side of a connection: the first frame is the id the client announced (its platform id), not a package.
    private bool m_awaitHostName;
    // Milliseconds each outgoing package waits before it leaves (a slow link); 0 sends at once.
    public int m_sendDelay;
    private readonly Queue<KeyValuePair<long, byte[]>> m_delayed = new Queue<KeyValuePair<long, byte[]>>();
    // Network statistics of this connection: bytes and packages on the wire, length prefixes included.
    public long m_totalSent;
    public long m_totalRecv;
    public int m_packagesSent;
    public int m_packagesRecv;

    private ZSocket(TcpListener listener) { m_listener = listener; }

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        if (client.Client.RemoteEndPoint is IPEndPoint remote) m_hostName = (remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address).ToString();
    }

    // A host socket accepting connections on the given port (0 picks a free one, see GetHostPort).
    public static ZSocket Listen(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return new ZSocket(listener);
    }

    // Connects and announces hostName as this client's id; the server side reports it from GetHostName (adminlist.txt entries match it).
    public static ZSocket Connect(string host, int port, string hostName = "")
    {
        ZSocket socket = new ZSocket(new TcpClient(host, port));
        ZPackage id = new ZPackage();
        id.Write(hostName);
        socket.Send(id);
        return socket;
    }

    public int GetHostPort() { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }

    public ISocket Accept()
    {
        return m_listener != null && m_listener.Pending() ? new ZSocket(m_listener.AcceptTcpClient()) { m_awaitHostName = true } : null;
    }

    public bool IsConnected()
    {
        if (m_client == null || !m_client.Connected) return false;
        // A readable socket with nothing to read has been closed by the other end.
        return !(m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0);
    }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[4 + data.Length];
        BitConverter.TryWriteBytes(frame, data.Length);
        Buffer.BlockCopy(data, 0, frame, 4, data.Length);
        if (m_sendDelay <= 0 && m_delayed.Count == 0) Write(frame);
        else m_delayed.Enqueue(new KeyValuePair<long, byte[]>(Environment.TickCount64 + m_sendDelay, frame));
        Flush();
    }

    // Sends the delayed packages whose time has come, in order.
    private void Flush()
    {
        while (m_delayed.Count > 0 && m_delayed.Peek().Key <= Environment.TickCount64) Write(m_delayed.Dequeue().Value);
    }

    private void Write(byte[] frame)
    {
        m_totalSent += frame.Length;
        m_packagesSent++;
        try { m_stream.Write(frame, 0, frame.Length); }
        catch (IOException) { Close(); }
    }

    public ZPackage Recv()
    {
        if (!IsConnected()) return null;
        Flush();
        while (m_client.Available > 0)
        {
            byte[] target = m_data ?? m_header;
            m_read += m_stream.Read(target, m_read, target.Length - m_read);
            if (m_read < target.Length) continue;
            m_read = 0;
            if (m_data == null)
            {
                m_data = new byte[BitConverter.ToInt32(m_header, 0)];
                continue;
            }
            ZPackage pkg = new ZPackage(m_data);
            m_totalRecv += 4 + m_data.Length;
            m_packagesRecv++;
            m_data = null;
            if (!m_awaitHostName) return pkg;
            m_awaitHostName = false;
            string id = pkg.ReadString();
            if (id.Length > 0) m_hostName = id;
        }
        return null;
    }

    public void Close()
    {
        if (m_listener != null) m_listener.Stop();
        if (m_client != null) m_client.Close();
    }

    public string GetHostName() { return m_hostName; }

    // Loopback transport: full quality and no measurable latency or rate.
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 1f;
        remoteQuality = 1f;
        ping = 0;
        outByteSec = 0f;
        inByteSec = 0f;
    }
}
