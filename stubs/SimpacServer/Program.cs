/*
 * Stand-in for a Weiss/Simpac climate chamber server (a device). It listens on 127.0.0.1 at the port given
 * on its command line and answers one request per connection: a command id, each argument after byte 0xB6,
 * then byte 0x0D. A reply is `1` 0xB6 value on success; anything else is an error.
 * It keeps one chamber with variable 1 Temperature and variable 2 Humidity: while the chamber runs,
 * the actual values follow the nominal ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SimpacServer
{
    class Variable
    {
        public string Name;
        public double Minimum;
        public double Maximum;
        public double Nominal;
        public double Actual;

        public Variable(string name, double minimum, double maximum, double ambient)
        {
            Name = name;
            Minimum = minimum;
            Maximum = maximum;
            Nominal = ambient;
            Actual = ambient;
        }
    }

    class Program
    {
        const char ArgumentSeparator = '\u00b6';
        const byte CommandDelimiter = 0x0D;
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        static readonly List<Variable> variables = new List<Variable>
        {
            new Variable("Temperature", -40, 180, 23),
            new Variable("Humidity", 10, 98, 45),
        };
        static bool running;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                throw new Exception("Not enough input args. Usage: SimpacServer.exe <port>");
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Simpac server stand-in listening on {listener.LocalEndpoint}");
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var request = new List<byte>();
                    for (int b = stream.ReadByte(); b >= 0 && b != CommandDelimiter; b = stream.ReadByte())
                    {
                        request.Add((byte)b);
                    }
                    string reply;
                    try
                    {
                        reply = "1" + ArgumentSeparator + Handle(Latin1.GetString(request.ToArray()).Split(ArgumentSeparator));
                    }
                    catch (Exception ex)
                    {
                        reply = "-1" + ArgumentSeparator + ex.Message;
                    }
                    byte[] bytes = Latin1.GetBytes(reply + "\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        static string Handle(string[] command)
        {
            if (command.Length < 3 || command[1] != "1")
            {
                throw new ArgumentException("Unknown chamber or missing arguments");
            }
            switch (command[0])
            {
                case "99997":
                    switch (command[2])
                    {
                        case "1": return "Simpac stand-in chamber";
                        case "3": return "SIM-0001";
                        case "8": return "Simpac stand-in 1.0";
                        default: throw new ArgumentException($"Unknown identity item {command[2]}");
                    }
                case "11018":
                    return variables.Count.ToString();
                case "11026":
                    return GetVariable(command[2]).Name;
                case "11004":
                    return GetVariable(command[2]).Actual.ToString("0.0", CultureInfo.InvariantCulture);
                case "11001":
                    var variable = GetVariable(command[2]);
                    double value = double.Parse(command[3], CultureInfo.InvariantCulture);
                    if (value < variable.Minimum || value > variable.Maximum)
                    {
                        throw new ArgumentException($"{variable.Name} {value} is outside [{variable.Minimum} - {variable.Maximum}]");
                    }
                    variable.Nominal = value;
                    break;
                case "14001":
                    running = command[3] == "1";
                    break;
                default:
                    throw new ArgumentException($"Unknown command {command[0]}");
            }
            if (running)
            {
                // After a set-point or run command, while running, the actual values take the
                // nominal ones at once; a physical chamber reaches them only gradually.
                variables.ForEach(v => v.Actual = v.Nominal);
            }
            return "";
        }

        static Variable GetVariable(string index)
        {
            if (!int.TryParse(index, out int i) || i < 1 || i > variables.Count)
            {
                throw new ArgumentException($"Unknown variable index {index}");
            }
            return variables[i - 1];
        }
    }
}
