/*
 * Controls a climate chamber over TCP, opening a new connection for every command and closing it
 * after one reply. Each request is an ASCII frame built by CreateCommand, and SendCommand returns
 * the second field of a reply whose first field is "1". The constructor queries system type,
 * server version and serial number, then logs every parameter name and value, so construction
 * fails if the chamber cannot be reached. The daemon runs the start, stop, get_status and get_info
 * commands through SupportedCommands after checking their argument types.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;


namespace DeviceDaemon.Modules
{
    class ClimateChamber : IControlDevice
    {
        /// <summary>
        /// Also the field separator in replies: in ISO-8859-1 this byte decodes to '¶', which
        /// SendCommand splits on.
        /// </summary>
        const byte CommandArgumentSeparator = 0xb6; //182,dont change!
        /// <summary>
        /// Ends every request frame; SendCommand keeps reading until a reply contains it.
        /// </summary>
        const byte CommandDelimiter = 0x0D;      //13, dont change!
        private const int NetworkTimeout = 2000;
        // CC information
        private readonly String ip;
        private readonly int port;
        String systemType;
        String serverVersion;
        String serialNumber;
        private Logger logger;
        public string Type => "ClimateChamber";
        /// <summary>
        /// The three identity queries and the parameter listing each use their own connection, and
        /// any of them throwing aborts construction, so the daemon never registers the device.
        /// </summary>
        public ClimateChamber(Logger lg, String ip, int port)
        {
            this.ip = ip;
            this.port = port;
            logger = lg;
            systemType = GetSystemType();
            serverVersion = GetServerVersion();
            serialNumber = GetSerialNumber();
            
            logger.Log($"Connected to CC <ip:{ip}, port{port}>");

            logger.Log($"Test System Type: {systemType}");
            logger.Log($"Serial Number: {serialNumber}");
            logger.Log($"Simpac Server Version: {serverVersion}");

            logger.Log($"Available parameters:");
            // The count from GetNumberOfParameters sets the loop's upper bound, so indexes run
            // 1..n inclusive.
            int numParam = GetNumberOfParameters();
            for (int i = 1; i <= numParam; i++)
            {
                // Chamber will index parameters begin at 1
                String name = GetVariableName(i);
                String val = GetVariableValue(i);
                logger.Log($"\tindex:{i}, {name} = {val}");
            }


        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Variable indexes sent as the last argument of the 11004 and 11001 frames; StartChamber
        /// and GetStatus share them.
        /// </summary>
        private const String TemperatureIndex = "1";
        private const String HumidityIndex = "2";


        /// <summary>
        /// A new dictionary is built on every read, so each lookup by the daemon gets fresh
        /// CommandDefinition objects bound to this instance.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands => new Dictionary<string, CommandDefinition>
        {
            ["get_info"] = new CommandDefinition(
                GetInfo,
                new List<Type>()
            ),
            ["start"] =  new CommandDefinition(
                StartChamber,
                new List<Type>
                {
                    typeof(float),      // temperature
                    typeof(float)       // humidity
                }
            ),
            ["stop"] = new CommandDefinition(
                StopChamber,
                new List<Type>()
            ),
            ["get_status"] = new CommandDefinition(
                GetStatus,
                new List<Type>()
            )
        };
        /// <summary>
        /// Makes two separate round trips and parses each reply with the invariant culture, so a
        /// reply such as "23.5" becomes 23.5 whatever the host locale.
        /// </summary>
        private Dictionary<string, object> GetStatus(List<object> arg)
        {
            String temperature = GetVariableValue(TemperatureIndex);
            String humidity = GetVariableValue(HumidityIndex);
            
            return new Dictionary<string, object>
            {
                ["temperature"] = Convert.ToDouble(temperature, CultureInfo.InvariantCulture),
                ["humidity"] = Convert.ToDouble(humidity, CultureInfo.InvariantCulture),
            };
        }

        private Dictionary<string, object> StopChamber(List<object> arg)
        {
            // Sends the same frame as the start command with the last argument 0 instead of 1.
            byte[] stopCmd = CreateCommand("14001", new string[] { "1", "1", "0" });
            SendCommand(stopCmd);
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// The casts rely on ValidateParameters having checked that both arguments are exactly
        /// float. Each value is sent with one decimal, so 23.46 goes out as "23.5". The chamber is
        /// started only after both set-points were acknowledged, because a failed reply throws
        /// before the next step.
        /// </summary>
        private Dictionary<string, object> StartChamber(List<object> arg)
        {
            float temperature = (float)arg[0];
            float humidity = (float)arg[1];

            byte[] setTempCmd = CreateCommand("11001", new[] { "1", TemperatureIndex, temperature.ToString("0.0", CultureInfo.InvariantCulture)});
            SendCommand(setTempCmd);

            byte[] setHumidityCmd = CreateCommand("11001", new[] { "1", HumidityIndex, humidity.ToString("0.0", CultureInfo.InvariantCulture) });
            SendCommand(setHumidityCmd);

            byte[] startCmd = CreateCommand("14001", new string[] { "1", "1","1" });
            SendCommand(startCmd);
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> GetInfo(List<object> arg)
        {
            return new Dictionary<string, object>
            {
                ["serial-number"] = serialNumber,
                ["server-version"] = serverVersion,
                ["system-type"] = systemType
            };
        }

        /// <summary>
        /// Example: "11004" with ["1","2"] gives the bytes of "11004", 0xB6, "1", 0xB6, "2", 0x0D.
        /// An empty argument list yields only the id and the delimiter.
        /// </summary>
        private byte[] CreateCommand(string cmdId, string[] argList)
        {
            List<byte> cmdVector = Encoding.ASCII.GetBytes(cmdId).ToList();
            foreach (var arg in argList)
            {
                cmdVector.Add(CommandArgumentSeparator);
                List<byte> argument = Encoding.ASCII.GetBytes(arg).ToList();
                cmdVector.AddRange(argument);
            }
            cmdVector.Add(CommandDelimiter);
            return cmdVector.ToArray();
        }

        // command 11004, argument 1 (chamber number), then the variable index
        // returns the variable value
        public string GetVariableValue(string index)
        {
            byte[] cmd = CreateCommand("11004", new[] {"1", index});
            return SendCommand(cmd);

        }



        /// <summary>
        /// Reads time out after NetworkTimeout milliseconds with an IOException. Example reply
        /// "1¶23.5\r" splits into "1" and "23.5\r", and the trimmed "23.5" is returned.
        /// </summary>
        private string SendCommand(byte[] cmd)
        {

            using(var client = new TcpClient(ip, port))
            {
                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = NetworkTimeout;
                    stream.Write(cmd, 0, cmd.Length);

                    // The reply must fit in 512 bytes. Once the buffer is full, the next Read asks
                    // for zero bytes, returns 0, and the loop stops.
                    var buffer = new byte[512];
                    var count = stream.Read(buffer, 0, buffer.Length);
                    // the reply may come in pieces: read on until its 0x0D, or until the server closes
                    while (count > 0 && Array.IndexOf(buffer, CommandDelimiter, 0, count) < 0)
                    {
                        var more = stream.Read(buffer, count, buffer.Length - count);
                        if (more == 0) break;
                        count += more;
                    }
                    
                    string response = Encoding.GetEncoding("ISO-8859-1").GetString(buffer, 0, count);
                    var responseData = response.Split('¶');
                    // Any first field other than "1" raises ArgumentException carrying the raw
                    // reply, which the daemon reports as the command's error.
                    if (responseData[0].Trim() == "1") // cmd is completeted
                    {
                        if (responseData.Length > 1)
                        {
                            return responseData[1].Trim();
                        }
                        // A completed reply with no separator comes back whole, status digit
                        // included.
                        return response.Trim();
                    }
                    else
                    {
                        throw new ArgumentException("Response mismatch: " + response);
                    }
                }
            }

        }

        private string GetServerVersion()
        {
            // : cmdID,"GetSimpacServerVersion" = 99997, chamberData = |1|8
            byte[] cmd = CreateCommand("99997",new []{ "1", "8" });
            return SendCommand(cmd);

        }

        private String GetSystemType()
        {
            // : cmdID,"GetTestSystemType" = 99997, chamberData = |1|1
            byte[] cmd = CreateCommand("99997", new[] { "1", "1" });
            return SendCommand(cmd);

        }
        private String GetSerialNumber()
        {
            // : cmdID,"GetUnitSerialNumber" = 99997, chamberData = |1|3
            byte[] cmd = CreateCommand("99997", new[] { "1", "3" });
            return SendCommand(cmd);

        }

        public int GetNumberOfParameters()
        {
            byte[] cmd = CreateCommand("11018", new[] { "1", "1" });
            String result = SendCommand(cmd);
            // Uses the current culture and throws FormatException if the reply is not an integer.
            return Convert.ToInt32(result);


        }

        public String GetVariableName(int varNum)
        {
            byte[] cmd = CreateCommand("11026", new[] { "1", varNum.ToString() });
            return SendCommand(cmd);

        }

        public String GetVariableValue(int varNum)
        {
            byte[] cmd = CreateCommand("11004", new[] { "1", varNum.ToString() });
            return SendCommand(cmd);

        }


    }
}
