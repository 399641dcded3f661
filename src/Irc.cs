/*
 * Runs a bot's link to one IRC channel and relays traffic to and from a form. Connect builds the
 * client from server and channel settings in an XML file, hooks the event handlers and then loops,
 * sending whatever text another thread places in the shared cmd field until a quit command
 * arrives. Incoming raw lines reach dataReceived, which splits them on spaces and writes joins,
 * quits, parts, notices, nick changes and channel messages to the form. Channel messages also go
 * to a log formatter and can switch a logging status stored in the same XML file. The welcome and
 * disconnect handlers set and clear ConStatus.
 */
using System;
using MetaBuilders.Irc.Messages;
using MetaBuilders.Irc.Network;

namespace Soldefen
{
    class Irc
    {
        public static MetaBuilders.Irc.Client IrcClient;
        private static string MasterFile = "./xml/Master.xml";
        /// <summary>
        /// Hand-off between the thread that writes typed text and the loop in Connect, which only
        /// reads it; volatile makes the loop reread it on every pass. An empty string means nothing
        /// is pending.
        /// </summary>
        public static volatile string cmd = "";
        /// <summary>
        /// Read once when the type loads, then overwritten by dataReceived whenever an incoming
        /// line's third token starts with '#', so outgoing chat goes to the channel seen most
        /// recently.
        /// </summary>
        public static string ChannelName = XmlStore.GetXML(MasterFile, "IRC_Channel");
        /// <summary>
        /// Becomes true in welcomed after the server's welcome and false in clientDisconnect.
        /// </summary>
        public static bool ConStatus = false;
        
        /// <summary>
        /// Establishes the IRC Connection and Keeps the Loop going.
        /// </summary>
        public static void Connect()
        {
            Form1.ChatAppend("Trying to Establish Connection");
            IrcClient = new MetaBuilders.Irc.Client(XmlStore.GetXML(MasterFile, "IRC_Server"), "Soldefen");
            MetaBuilders.Irc.Network.Ident.Service.User = IrcClient.User;
            // Handlers are attached before the connection opens, so the welcome and early lines
            // are not missed.
            IrcClient.Messages.Welcome += new EventHandler<IrcMessageEventArgs<WelcomeMessage>>(welcomed);
            IrcClient.DataReceived += dataReceived;
            IrcClient.MessageSending += IrcClient_MessageSending;
            IrcClient.Connection.Disconnected += clientDisconnect;
            IrcClient.EnableAutoIdent = false;

            try{
                Form1.ChatAppend("Connecting...");
                IrcClient.Connection.Connect();
                Form1.ChatAppend("Client Connected...");
                
                // Loops as long as cmd is not "quit", rechecking it on each pass.
                while (cmd != "quit")
                {
                    if (cmd == "")
                    {
                        //Do Nothing Because its a Blank String.
                    }
                    else
                    {
                        // Works on a local copy so that a value written by the other thread
                        // mid-pass does not mix into this send.
                        string typed = cmd;
                        // "/quit" also leaves the loop, and both forms still reach SendQuit below.
                        if (typed == "/quit" || typed == "quit") { break; }
                        if (typed.StartsWith("/me"))
                        {   
                            // Drops the three characters of "/me" and any leading spaces, so "/me
                            // waves" becomes "waves".
                            string action = typed.Substring(3).TrimStart(' ');
                            IrcClient.SendAction(action, ChannelName);
                            Form1.ChatAppend(DateTime.Now.ToString("T") + " *Soldefen> " + action);
                            // Clears cmd only if it still holds the text just sent; a newer value
                            // written meanwhile is kept for the next pass.
                            System.Threading.Interlocked.CompareExchange(ref cmd, "", typed);
                        }
                        else
                        {
                            // Index 0 of the result is a marker, not text, so the send loop starts
                            // at 1 and sends one or two pieces.
                            string[] parts = splitMsg(typed);
                            for (int i = 1; i < parts.Length; i++) { IrcClient.SendChat(parts[i], ChannelName); }
                            Form1.ChatAppend(DateTime.Now.ToString("T") + " <Soldefen> " + typed);
                            System.Threading.Interlocked.CompareExchange(ref cmd, "", typed);
                        }
                    }
                }

                // Reached by the break or the loop condition; any exception from connecting or
                // sending goes to the catch, which only logs its message.
                IrcClient.SendQuit();
                Form1.ChatAppend("Disconnected as Requested...");

             }
             catch (Exception x){
                Form1.ErrorLog("Connection Error: " + x.Message);
             }
        }

        /// <summary>
        /// A Method to Split Long Messages.
        /// This is used to Keep any Sending of a Long Message to Avoid Weirdness from Them Being Cut off.
        /// </summary>
        /// <param name="msg">The String from the Message.</param>
        /// <returns></returns>
        private static string[] splitMsg(string msg)
        {
            // Measures the whole PRIVMSG line, including the channel and CRLF, in UTF-8 bytes
            // against IRC's 512-byte line limit.
            if (System.Text.Encoding.UTF8.GetByteCount("PRIVMSG " + ChannelName + " :" + msg + "\r\n") > 512)
            {                
                string[] parts = msg.Split(' ');
                // Splits once by word count; with 5 words, halfLength is 2, so the first half has
                // 2 words and the second has 3, each with a trailing space.
                int halfLength = parts.Length / 2;
                string firstHalf = "";
                string secondHalf = "";
                for (int i = 0; i < halfLength; i++)
                {
                    firstHalf += parts[i] + " ";
                }
                for (int i = halfLength; i < parts.Length; i++)
                {
                    secondHalf += parts[i] + " ";
                }
                return new string[] {"3", firstHalf, secondHalf};
            }
            else
            {
                return new string[] {"1", msg };
            }  
        }
        
        private static void welcomed( object sender, IrcMessageEventArgs<WelcomeMessage> e )
        {
            Form1.ChatAppend("Welcome message received.");
            // Joins the channel named in the XML file, read again here rather than taken from
            // ChannelName.
            IrcClient.SendJoin(XmlStore.GetXML(MasterFile, "IRC_Channel"));
            ConStatus = true;
        }
        private static void dataReceived( object sender, ConnectionDataEventArgs e )
        {
                // For ":nick!user@host PRIVMSG #chan :hello there", x[0] is the prefix, x[1]
                // "PRIVMSG", x[2] "#chan", and x[3] and x[4] hold the text.
                string[] x = e.Data.Split(' ');
                    string sender1 = "";
                    string user = RemoveColon(x[0]);
                    string channel = "";
                    string cmd1 = x[1];
                // Lines of only two tokens keep the current ChannelName as the channel.
                if(x.Length > 2)
                {
                    channel = x[2];
                    channel = RemoveColon(channel);
                    if (channel.StartsWith("#")) { ChannelName = channel; }
                }
                else
                {
                    channel = ChannelName;
                }

            switch (cmd1)
            {
                case "JOIN":         
                    // ":nick!user@host" split on '!' gives ":nick", and splitting that on ':'
                    // gives "nick" at index 1.
                    sender1 = x[0].Split('!')[0];
                    sender1 = sender1.Split(':')[1];   
                    Form1.ChatAppend(sender1 + " has joined.");
                    break;
                case "QUIT":                    
                    sender1 = x[0].Split('!')[0];
                    sender1 = sender1.Split(':')[1];
                    Form1.ChatAppend(sender1 + " has Quit the Channel.");
                    break;
                case "PART":                    
                    sender1 = x[0].Split('!')[0];
                    sender1 = sender1.Split(':')[1];
                    channel = x[2].ToLower();
                    Form1.ChatAppend(sender1 + " has Parted the channel " + channel);
                    break;
                case "NOTICE":
                    // The count GetUpperBound(0) - 2 equals Length - 3, so the join covers every
                    // token from index 3 to the end; 5 tokens give ":hello there".
                    string msg = String.Join(" ", x, 3, x.GetUpperBound(0) - 2);
                    sender1 = x[0].Split('!')[0];
                    sender1 = sender1.Split(':')[1];
                    // Drops the leading colon of the trailing parameter before lowercasing.
                    msg = msg.Substring(1, msg.Length - 1).ToLower();
                    Form1.ChatAppend("==NOTICE FROM " + sender1 + "== " + msg);
                    break;    
                case "NICK":
                    msg = String.Join(" ", x, 3, x.GetUpperBound(0) - 2);
                    sender1 = x[0].Split('!')[0];
                    sender1 = sender1.Split(':')[1];
                    string[] nickParts = e.Data.Split(':');
                    // The new nick is taken as the text after the last ':' in the whole raw line.
                    Form1.ChatAppend("User: " + sender1 + " is now known as " + nickParts[nickParts.Length - 1] + ".");
                    break;             
                case "PRIVMSG":
                    channel = x[2].ToLower();
                    msg = String.Join(" ", x, 3, x.GetUpperBound(0) - 2);
                    sender1 = x[0].Split('!')[0];
                    sender1 = sender1.Split(':')[1];
                    msg = msg.Substring(1, msg.Length - 1);
                    // Curly quotes are turned into straight ones before cmdArr is split, so the
                    // command check below sees them straight.
                    msg = msg.Replace('“', '"');
                    msg = msg.Replace('”', '"');
                    msg = msg.Replace("’", "'");
                    // Split before formatting codes are stripped, so a "!log" carrying bold or
                    // colour codes does not match the check below.
                    string[] cmdArr = msg.Split(' ');
                    // Removes the bold, underline, reset and reverse control bytes, and \x03
                    // colour codes with an optional one- or two-digit foreground and background.
                    msg = System.Text.RegularExpressions.Regex.Replace(msg, @"[\x02\x1F\x0F\x16]|\x03(\d\d?(,\d\d?)?)?", String.Empty);
                    msg = msg.Replace('”', '"');

                    if (msg.Contains("\u0001ACTION"))
                    {
                        msg = msg.Replace("\u0001ACTION", String.Empty).Trim('\u0001', ' ');
                        Form1.ChatAppend(DateTime.Now.ToString("T") + " *" + sender1 + " " + msg);
                        // The log format is read from the XML file for each message.
                        WikiFormatter.CallFormatting(XmlStore.GetXML(MasterFile, "LOG_Format"), DateTime.Now.ToString("T") + " *" + sender1 + " " + msg);
                    }
                    else
                    {
                        Form1.ChatAppend(DateTime.Now.ToString("T") + " <" + sender1 + "> " + msg);
                        WikiFormatter.CallFormatting(XmlStore.GetXML(MasterFile, "LOG_Format"), DateTime.Now.ToString("T") + " <" + sender1 + "> " + msg);
                        //parse any channel message that begins with !log or ***

                        if (cmdArr[0].ToLower() == "!log" & cmdArr.Length == 2)                        
                        {
                            if(cmdArr[1].ToLower() == "off")
                            {
                                // LOG_Status "2" marks logging off here and "1" marks it on below.
                                XmlStore.UpdateXML(MasterFile, "LOG_Status", "2");
                                Form1.ChatAppend(DateTime.Now.ToString("T") + " <" + sender1 + "> IRC Logging Off");
                                IrcClient.SendChat("(Logging System is now Offline.)", ChannelName);
                            }
                            else if (cmdArr[1].ToLower() == "on")
                            {
                                XmlStore.UpdateXML(MasterFile, "LOG_Status", "1");
                                Form1.ChatAppend(DateTime.Now.ToString("T") + " <" + sender1 + "> IRC Logging On");
                                IrcClient.SendChat("(Logging System is now Online.)", ChannelName);
                            }
                        }

                        // A message with both "begins" and "close" turns logging on, because this
                        // branch is checked first.
                        if (msg.ToLower().Contains("***") && msg.ToLower().Contains("begins"))
                        {
                            XmlStore.UpdateXML(MasterFile, "LOG_Status", "1");
                            Form1.ChatAppend(DateTime.Now.ToString("T") + " <" + sender1 + "> IRC Logging On");
                            IrcClient.SendChat("(GAME START - Logging System is now Online.)", ChannelName);
                        }
                        else if (msg.ToLower().Contains("***") && msg.ToLower().Contains("close"))
                        {
                            XmlStore.UpdateXML(MasterFile, "LOG_Status", "2");
                            Form1.ChatAppend(DateTime.Now.ToString("T") + " <" + sender1 + "> IRC Logging Off");
                            IrcClient.SendChat("(GAME END - Logging System is now Offline.)", ChannelName);
                        }


                    }

                    break;                
            }
              
        }
        private static void clientDisconnect( object sender, ConnectionDataEventArgs e )
        {
            string msg = "*** Disconnected: " + e.Data;
            ConStatus = false;
            Form1.ChatAppend(msg);
        }
        #region Extra Stuff
        /// <summary>
        /// Strips at most one leading colon; any other string comes back unchanged.
        /// </summary>
        private static string RemoveColon(string data)
        {
            if (data.StartsWith(":")) return data.Substring(1);
            else return data;
        }

        private string JoinString(string[] strData, int startIndex, bool removeColon)
        {
            // Returns "" when startIndex is past the last element; otherwise the count upper bound
            // - startIndex + 1 covers every element from startIndex to the end.
            if (startIndex > strData.GetUpperBound(0)) return "";
            string strResult = String.Join(" ", strData, startIndex, strData.GetUpperBound(0) - startIndex + 1);
            if (removeColon)
            {
                strResult = RemoveColon(strResult);
            }
            return strResult;
        }
        private static void IrcClient_MessageSending(object sender, CancelIrcMessageEventArgs<IrcMessage> e)
        {
            string msg = e.Message.ToString();
            string[] x = msg.Split(':');
            if (msg.Contains("PONG"))
            {
            }
            else
            {
            }
        }
        #endregion
    }
}
