// Stand-in for SQL Server: a TDS listener on 127.0.0.1 (port given as the argument) that speaks just
// what TestKerbSfu's one call needs. PRELOGIN (no encryption), LOGIN7 whose SPNEGO token is accepted
// with NegotiateAuthentication against the keytab in KRB5_KTNAME, and the RPC GetUserInfo, whose
// @username OUT gets the login as REALM\account, as USER would return it. Anything else is an error.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    _ = Task.Run(() =>
    {
        using (client)
            try { Serve(client.GetStream()); }
            catch (EndOfStreamException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
    });
}

static void Serve(Stream stream)
{
    var reader = new BinaryReader(stream);
    string user = null;
    while (true)
    {
        // A message is one or more packets; the last has status bit 1 (end of message).
        var body = new MemoryStream();
        byte type, status;
        do
        {
            byte[] header = reader.ReadBytes(8);
            if (header.Length < 8)
                throw new EndOfStreamException();
            type = header[0];
            status = header[1];
            body.Write(reader.ReadBytes((header[2] << 8 | header[3]) - 8));
        } while ((status & 1) == 0);
        byte[] data = body.ToArray();

        var reply = new BinaryWriter(new MemoryStream());
        if (type == 0x12)
            // PRELOGIN: VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte): 2, not supported.
            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        else if (type == 0x10)
        {
            var token = data.AsSpan(BitConverter.ToUInt16(data, 78), BitConverter.ToUInt16(data, 80));
            var auth = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions());
            auth.GetOutgoingBlob(token, out NegotiateAuthenticationStatusCode code);
            if (code != NegotiateAuthenticationStatusCode.Completed)
                Error(reply, 18456, "Login failed: " + code);
            else
            {
                string[] name = auth.RemoteIdentity.Name.Split('@');
                user = name[1] + "\\" + name[0];
                // LOGINACK: interface 1, TDS 7.4, no program name, version 16; then ENVCHANGE 7: the SQL
                // collation (Latin1_General_CI_AS), old value empty.
                reply.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
                reply.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                Done(reply, 0xFD, 0);
            }
        }
        else if (type == 3 && user != null)
        {
            // RPC: after ALL_HEADERS (their total length first), the procedure name's length and name.
            int at = BitConverter.ToInt32(data, 0);
            string procedure = Encoding.Unicode.GetString(data, at + 2, BitConverter.ToUInt16(data, at) * 2);
            if (procedure != "GetUserInfo")
                Error(reply, 2812, "Could not find stored procedure '" + procedure + "'.");
            else
            {
                // RETURNSTATUS 0, then RETURNVALUE @username: ordinal 0, output, nvarchar(128) and collation.
                reply.Write(new byte[] { 0x79, 0, 0, 0, 0, 0xAC, 0, 0, 9 });
                reply.Write(Encoding.Unicode.GetBytes("@username"));
                reply.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0xE7, 0, 1, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                reply.Write((ushort)(user.Length * 2));
                reply.Write(Encoding.Unicode.GetBytes(user));
                Done(reply, 0xFE, 0);
            }
        }
        else
            Error(reply, 40000, "Not supported here: packet type " + type);

        byte[] payload = ((MemoryStream)reply.BaseStream).ToArray();
        int length = payload.Length + 8;
        stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
        stream.Write(payload);
    }
}

static void Error(BinaryWriter reply, int number, string message)
{
    string server = "localhost";
    // ERROR: number, state, class, message, server name, no procedure name, line number.
    reply.Write((byte)0xAA);
    reply.Write((ushort)(14 + message.Length * 2 + server.Length * 2));
    reply.Write(number);
    reply.Write(new byte[] { 1, 16 });
    reply.Write((ushort)message.Length);
    reply.Write(Encoding.Unicode.GetBytes(message));
    reply.Write((byte)server.Length);
    reply.Write(Encoding.Unicode.GetBytes(server));
    reply.Write((byte)0);
    reply.Write(1);
    Done(reply, 0xFD, 2);
}

static void Done(BinaryWriter reply, byte token, ushort status)
{
    reply.Write(token);
    reply.Write(status);
    reply.Write((ushort)0);
    reply.Write(0L);
}
