/*
 * Talks to a climate chamber over TCP. Each request opens a new connection, sends one command,
 * reads one reply and closes, so no connection lives between calls. CreateCommand builds the
 * request bytes, and SendCommand returns the reply's payload field or throws. The constructor
 * queries system type, server version and serial, then logs every parameter's name and value, so
 * construction fails if the chamber cannot be reached. The exposed commands set temperature and
 * humidity and then start, stop, read the two status variables, or return the identity cached at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace WorkerDaemon.Modules {
    internal class ClimateChamber : IControlDevice
    {
        private readonly string ip;
        private readonly int port;
        private Logger logger;

        /// <summary>
        /// Written before each argument in CreateCommand, between the command id and the first
        /// argument and between arguments.
        /// </summary>
        private const byte CommandArgumentSeparator = 182;
        /// <summary>
        /// Ends every request, and SendCommand stops reading a reply once this byte arrives.
        /// </summary>
        private const byte CommandDelimiter = 13;
        /// <summary>
        /// Milliseconds; applied to reads only, where a read waiting longer throws an IOException.
        /// </summary>
        private const int NetworkTimeout = 2000;

        private String systemType;
        private String serverVersion;
        private String serialNumber;
        /// <summary>
        /// Used both to write set-points in StartChamber and to read them back in GetStatus, so the
        /// two commands address the same variables.
        /// </summary>
        private const string TemperatureIndex = "1";
        private const string HumidityIndex = "2";
  
        public string Type => "ClimateChamber";

        public ClimateChamber(Logger lg, string ip, int port)
        {
            this.ip = ip;
            this.port = port;
            logger = lg;

            // Three separate round trips; any failure throws out of the constructor and the device
            // is never registered.
            systemType = GetSystemType();
            serverVersion = GetServerVersion();
            serialNumber = GetSerialNumber();
            logger.Log($"Connected to CC <ip:{ip}, port{port}>");
            logger.Log("Test System Type: " + systemType);
            logger.Log("Serial Number: " + serialNumber);
            logger.Log("Simpac Server Version: " + serverVersion);

            logger.Log("Available parameters:");
            int numParams = GetNumberOfParameters();
            // Parameter indices are 1-based and run up to the count the chamber reports, each name
            // and value costing one more connection.
            for (var i = 1; i <= numParams; i++)
            {
                var name = GetVariableName(i);
                var value = GetVariableValue(i);
                logger.Log($"\tindex:{i}, {name} = {value}");
            }
        }

        /// <summary>
        /// Empty because SendCommand closes its connection after every request.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A new dictionary on each read; start expects two Single values, temperature then
        /// humidity.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands =>
                new()
                {
                    ["get_info"] = new CommandDefinition(
                            handler: GetInfo, 
                            parameterTypes: new List<Type>{ }
                            ),
                    ["start"] = new CommandDefinition(
                            handler: StartChamber,
                            parameterTypes: new List<Type> { typeof(Single), typeof(Single) }
                            ),
                    ["stop"] = new CommandDefinition(
                            handler: StopChamber,
                            parameterTypes: new List<Type> { }),

                    ["get_status"] = new CommandDefinition(
                            handler: GetStatus,
                            parameterTypes: new List<Type> { }),
                };

        private Dictionary<string, object> GetStatus(List<object> arg)
        {
            // Replies come back as text and are parsed with the invariant culture; a non-numeric
            // reply throws FormatException, which becomes the command's error.
            string temp = GetVariableValue(TemperatureIndex);
            string humidity = GetVariableValue(HumidityIndex);
            return new Dictionary<string, object> {
                ["temperature"] = Convert.ToDouble(temp, CultureInfo.InvariantCulture),
                ["humidity"] = Convert.ToDouble(humidity, CultureInfo.InvariantCulture),
            };
        }

        private Dictionary<string, object> StopChamber(List<object> arg)
        {
            // Same command id as the last step of StartChamber; only the final argument differs.
            var cmd = CreateCommand("14001", new string[] { "1", "1", "0" });
            SendCommand(cmd);
            return new();
        }

        private Dictionary<string, object> StartChamber(List<object> arg)
        {
            // Both casts need exact Single values, which ValidateParameters has checked. Values
            // are sent with one decimal and a dot separator whatever the locale: for example,
            // 23.456 becomes "23.5".
            var temperature = (float)arg[0];
            var humidity = (float)arg[1];
            /* Configure temperature. */
            SendCommand(CreateCommand("11001", new string[] { "1", TemperatureIndex, temperature.ToString("0.0", CultureInfo.InvariantCulture) }));
            /* Configure humidity. */
            SendCommand(CreateCommand("11001", new string[] { "1", HumidityIndex, humidity.ToString("0.0", CultureInfo.InvariantCulture) }));
            /* Start chamber. */
            var cmd = CreateCommand("14001", new string[] { "1", "1", "1" });
            // The three sends use separate connections in order; if a set-point request throws,
            // the start request is never sent.
            SendCommand(cmd);
            return new();
        }

        private Dictionary<string,object> GetInfo(List<object> arg)
        {
            return new() {
                ["serial-number"] = serialNumber,
                ["server-version"] = serverVersion,
                ["system-type"] = systemType,
            };
        }

        private byte[] CreateCommand(string cmdId, string[] argList)
        {
            // Example: CreateCommand("11004", ["1", "2"]) gives the ASCII bytes of "11004", a
            // separator, "1", a separator, "2", then the delimiter, 10 bytes in all.
            var cmd = Encoding.ASCII.GetBytes(cmdId).ToList();
            foreach (string arg in argList)
            {
                cmd.Add(CommandArgumentSeparator);
                var bytes = Encoding.ASCII.GetBytes(arg).ToList();
                cmd.AddRange(bytes);
            }
            cmd.Add(CommandDelimiter);

            return cmd.ToArray();
        }


        /// <summary>
        /// Called with the named indices; it sends the same request as the int overload further
        /// down.
        /// </summary>
        public string GetVariableValue(string index)
        {
            var cmd = CreateCommand("11004", new string[] { "1", index });
            return SendCommand(cmd);
        }

        private string SendCommand(byte[] cmd) {
            // Open connection, send command to chamber and receive the response.

            using var client = new TcpClient(ip, port);
            // Disposed before the client at the end of the method; together the two using
            // declarations close the connection after each command.
            using var stream = client.GetStream();
            stream.ReadTimeout = NetworkTimeout;
            
            stream.Write(cmd, 0, cmd.Length);
            // A reply longer than 512 bytes is cut off: once the buffer is full, the next Read
            // asks for zero bytes, returns 0 and ends the loop.
            var buffer = new byte[512];
            var bytes = stream.Read(buffer, 0, buffer.Length);
            // The reply may come in pieces: read on until its 0x0D, or until the server closes.
            while (bytes > 0 && Array.IndexOf(buffer, CommandDelimiter, 0, bytes) < 0) {
                var more = stream.Read(buffer, bytes, buffer.Length - bytes);
                if (more == 0) break;
                bytes += more;
            }
        
            // Convert to string and split
            var response = Encoding.GetEncoding("ISO-8859-1").GetString(buffer, 0, bytes);
            // The Latin-1 decode maps each byte to one character. Example: a reply of "1¶23.5"
            // followed by the delimiter splits into "1" and "23.5" plus the delimiter, and Trim
            // removes the delimiter, so the method returns "23.5".
            var msg = response.Split('¶');
            // A first field of "1" marks success; anything else, including an empty reply, throws
            // with the raw reply in the message.
            if (msg[0].Trim() == "1") {
                if (msg.Length > 1) {
                    return msg[1].Trim();
                }
                else {
                    // A reply with no separator returns the whole trimmed text, so a bare success
                    // reply yields "1".
                    return response.Trim();
                }
            }
            throw new ArgumentException("Response mismatch: " + response);
        }

        private string GetServerVersion()
        {
            // The three identity queries share one command id and differ only in the second
            // argument.
            var cmd = CreateCommand("99997", new string[] { "1", "8" });
            return SendCommand(cmd);
        }

        private string GetSystemType()
        {
            var cmd = CreateCommand("99997", new string[] { "1", "1" });
            return SendCommand(cmd);
        }

        private string GetSerialNumber()
        {
            var cmd = CreateCommand("99997", new string[] { "1", "3" });
            return SendCommand(cmd);
        }

        public int GetNumberOfParameters()
        {
            var cmd = CreateCommand("11018", new string[] { "1", "1" });
            // Convert.ToInt32 throws FormatException if the reply is not an integer, which aborts
            // the constructor.
            return Convert.ToInt32(SendCommand(cmd));
        }

        public string GetVariableName(int varNum)
        {
            var cmd = CreateCommand("11026", new string[] { "1", varNum.ToString() });
            return SendCommand(cmd);
        }

        public string GetVariableValue(int varNum)
        {
            var cmd = CreateCommand("11004", new string[] { "1", varNum.ToString() });
            return SendCommand(cmd);
        }
    }

}
