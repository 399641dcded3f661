// Stand-in for the MetaBuilders.Irc library, which no registry serves: a small IRC client over TCP
// with only the members that src/Irc.cs calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MetaBuilders.Irc.Messages;
using MetaBuilders.Irc.Network;

namespace MetaBuilders.Irc
{
    public class User
    {
        public string Nick { get; set; }
    }

    public class Client
    {
        public Client(string address, string nick)
        {
            User = new User { Nick = nick };
            Connection = new ClientConnection(this, address);
        }

        public User User { get; private set; }
        public ClientConnection Connection { get; private set; }
        public MessageEvents Messages { get; } = new MessageEvents();
        public bool EnableAutoIdent { get; set; }
        public event EventHandler<ConnectionDataEventArgs> DataReceived;
        public event EventHandler<CancelIrcMessageEventArgs<IrcMessage>> MessageSending;

        public void SendChat(string text, string target) { Send("PRIVMSG " + target + " :" + text); }
        public void SendAction(string text, string target) { SendChat("\u0001ACTION " + text + "\u0001", target); }
        public void SendJoin(string channel) { Send("JOIN " + channel); }
        public void SendQuit() { Send("QUIT"); }

        internal void Send(string line)
        {
            var e = new CancelIrcMessageEventArgs<IrcMessage>(new IrcMessage(line));
            MessageSending?.Invoke(this, e);
            if (!e.Cancel) Connection.Write(line);
        }

        internal void Receive(string line)
        {
            DataReceived?.Invoke(this, new ConnectionDataEventArgs(line));
            string[] words = line.Split(' ');
            if (words[0] == "PING") Send("PONG " + line.Substring(5));
            else if (words.Length > 1 && words[1] == "001") Messages.OnWelcome(this, new WelcomeMessage(line));
        }
    }
}

namespace MetaBuilders.Irc.Messages
{
    public class IrcMessage
    {
        private readonly string line;
        public IrcMessage(string line) { this.line = line; }
        public override string ToString() { return line; }
    }

    public class WelcomeMessage : IrcMessage
    {
        public WelcomeMessage(string line) : base(line) { }
    }

    public class IrcMessageEventArgs<T> : EventArgs where T : IrcMessage
    {
        public IrcMessageEventArgs(T message) { Message = message; }
        public T Message { get; private set; }
    }

    public class CancelIrcMessageEventArgs<T> : System.ComponentModel.CancelEventArgs where T : IrcMessage
    {
        public CancelIrcMessageEventArgs(T message) { Message = message; }
        public T Message { get; private set; }
    }

    public class MessageEvents
    {
        public event EventHandler<IrcMessageEventArgs<WelcomeMessage>> Welcome;
        internal void OnWelcome(object sender, WelcomeMessage message) { Welcome?.Invoke(sender, new IrcMessageEventArgs<WelcomeMessage>(message)); }
    }
}

namespace MetaBuilders.Irc.Network
{
    public class ConnectionDataEventArgs : EventArgs
    {
        public ConnectionDataEventArgs(string data) { Data = data; }
        public string Data { get; private set; }
    }

    public class Ident
    {
        public static Ident Service { get; } = new Ident();
        public User User { get; set; }
    }

    public class ClientConnection
    {
        private readonly Client client;
        private readonly string address;
        private StreamWriter writer;

        internal ClientConnection(Client client, string address)
        {
            this.client = client;
            this.address = address;
        }

        public event EventHandler<ConnectionDataEventArgs> Disconnected;

        public void Connect()
        {
            NetworkStream stream = new TcpClient(address, 6667).GetStream();
            writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
            client.Send("NICK " + client.User.Nick);
            client.Send("USER " + client.User.Nick + " 0 * :" + client.User.Nick);
            new Thread(() => Read(new StreamReader(stream))) { IsBackground = true }.Start();
        }

        internal void Write(string line)
        {
            lock (writer) writer.WriteLine(line);
        }

        private void Read(StreamReader reader)
        {
            string why = "Connection closed by the server";
            try
            {
                for (string line; (line = reader.ReadLine()) != null;) client.Receive(line);
            }
            catch (Exception x) { why = x.Message; }
            reader.Dispose();
            Disconnected?.Invoke(client, new ConnectionDataEventArgs(why));
        }
    }
}
