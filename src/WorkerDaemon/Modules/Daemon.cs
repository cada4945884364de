/*
 * Runs a request/response loop over two streams. Each message is a 4-byte big-endian length
 * followed by UTF-8 JSON; it is deserialized, dispatched by command name, and answered with one
 * framed JSON response carrying the same Id. Top-level commands open a device by type name through
 * reflection, close one or all devices, or execute a named command on an open device. Open devices
 * live in _activeDevices under a GUID returned to the caller. Handler exceptions become "error"
 * responses, while errors reading, deserializing or writing a message end Run.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using DaemonDevice.Modules;
using System.Reflection;
using System.Text.Json.Serialization;


namespace WorkerDaemon.Modules
{

    public class Daemon
    {
        private readonly Stream _stdIn;
        private readonly Stream _stdOut;
        private readonly Logger _logger;
        /// <summary>
        /// Top-level commands only; device commands are looked up in each device's own
        /// SupportedCommands by ExecuteCommandHandler.
        /// </summary>
        private readonly Dictionary<string, CommandDefinition> _commandHandlers;
        private delegate Dictionary<string,object> CommandHandler(List<object> parameters);

        /// <summary>
        /// Keyed by DeviceReference.Id, the reference_id string that open returns and that close
        /// and execute expect.
        /// </summary>
        private readonly Dictionary<string, DeviceReference> _activeDevices = new();
        /// <summary>
        /// Keys are the type names open accepts. OpenCommandHandler uses each class's first public
        /// constructor, whose parameter names must match the keys of the creation dictionary.
        /// </summary>
        private readonly Dictionary<string, Type> _supportedDeviceTypes = new()
        {
            ["BlackBody"] = typeof(BlackBody),
            ["ClimateChamber"] = typeof(ClimateChamber),
            ["MotorRail"] = typeof(MotorRail),
            ["BidentifierMwir"] = typeof(BidentifierMwir)
        };

        public Daemon(Stream stdIn, Stream stdOut, string logPath)
        {
            _stdIn = stdIn;
            _stdOut = stdOut;
            _logger = new Logger(logPath);

            // Register command handlers
            _commandHandlers = new Dictionary<string, CommandDefinition>
            {
                ["open"] = new CommandDefinition(
                    OpenCommandHandler,
                    new List<Type> { typeof(string), typeof(Dictionary<string, object>) }
                ),
                ["close"] = new CommandDefinition(
                    CloseCommandHandler,
                    new List<Type> { typeof(string) }
                ),
                ["execute"] = new CommandDefinition(
                    ExecuteCommandHandler,
                    new List<Type> { typeof(string), typeof(string), typeof(List<object>) }
                ),
                ["close_all"] = new CommandDefinition(
                    CloseAllDevicesHandler,
                    new List<Type> {  }
                ),
            };
        }

        private Dictionary<string, object> CloseAllDevicesHandler(List<object> arg)
        {
            // A device whose Dispose throws is logged and skipped, so one failure does not stop
            // the others from closing.
            foreach(var pair in _activeDevices) {
                var deviceReference = pair.Value;
                try {
                    deviceReference.Device.Dispose();
                }
                catch(Exception e) 
                {
                    _logger.Log("Failed to close device <" + deviceReference.Id + ">, type: <" + deviceReference.Device.Type + ">");
                    _logger.Log($"Exception: {e}");            
                }
            }

            // Cleared after the loop, which also drops devices that failed to close; removing
            // entries inside the foreach would invalidate the enumerator.
            _activeDevices.Clear();
            return new();
        }

        public void Run()
        {
            _logger.Log("Daemon started");

            // Leaves only through the break in the catch, for example on the EndOfStreamException
            // ReadFully throws when the input closes.
            while (true)
            {
                try
                {
                    var message = ReadMessage();
                    ProcessMessage(message);
                }
                catch (Exception ex)
                {
                    _logger.Log($"Critical error: {ex}");
                    break;
                }
            }
        }


        private Message ReadMessage()
        {
            // Read message length
            var lengthBytes = new byte[4];
            ReadFully(lengthBytes, 4);
            // The prefix is big-endian; on a little-endian host, reversing lets BitConverter read
            // it. Example: 00 00 00 2A reverses to 2A 00 00 00, giving 42.
            Array.Reverse(lengthBytes);
            var length = BitConverter.ToInt32(lengthBytes, 0);

            // Read message content
            var buffer = new byte[length];
            // A zero length leaves the buffer empty, and deserializing an empty string throws
            // JsonException, which ends Run.
            ReadFully(buffer, length);

            // Convert utf8 json to string and deserialize into Message struct
            _logger.Log("Got JSON cmd:" + System.Text.Encoding.UTF8.GetString(buffer));
            return JsonSerializer.Deserialize<Message>(
                System.Text.Encoding.UTF8.GetString(buffer)); 
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive; a
        /// return of 0 means the stream closed.
        /// </summary>
        private void ReadFully(byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = _stdIn.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException("Input stream closed");
                offset += read;
            }
        }

        private void ProcessMessage(Message message)
        {
            // Starts as an error so that, if the handler throws, the finally block sends an error
            // response with the same Id.
            Response response = new()
            {
                Id = message.Id,
                Type = "response",
                Status = "error"
            };

            try
            {
                response.Status = "error";

                if (!_commandHandlers.TryGetValue(message.Data.CommandName, out var handler))
                {
                    throw new Exception($"Unknown command: {message.Data.CommandName} ");
                }

                // Each raw parameter is converted by ParameterParser, and the list goes straight
                // to the handler with no ValidateParameters call, so each top-level handler reads
                // its arguments by position.
                var p = message.Data.Params.Select(p =>
                {
                    return ParameterParser.ParseParameter(p);
                }).ToList();

                if(p.GetType() != typeof(List<object>))
                {
                    throw new ArgumentException("asd");
                }

                // Status turns to success only after the handler returns, and the handler's
                // dictionary becomes Data.
                var responseData = handler.Handler(p);
                response.Status = "success";
                response.Data = responseData;
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
                _logger.Log($"Command failed: {ex}");
            }
            finally
            {
                // Sends exactly one response per message. If SendResponse itself throws, the
                // exception reaches Run and ends the loop.
                SendResponse(response);
            }
        }

        private void SendResponse(Response response)
        {
            // The converter rounds float values in Data to two decimals; doubles, such as the
            // climate chamber's status, are written unrounded.
            var options = new JsonSerializerOptions
            {
                Converters = { new CustomFloatConverter() }
            };

            string json = JsonSerializer.Serialize(response, options);
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(json);
            // Host byte order; the reversal below makes it big-endian on a little-endian host,
            // mirroring ReadMessage. Example: a 300-byte message gets the prefix 00 00 01 2C.
            byte[] lengthBytes = BitConverter.GetBytes(messageBytes.Length);

            Array.Reverse(lengthBytes, 0, lengthBytes.Length);
            _stdOut.Write(lengthBytes, 0, 4);
            _stdOut.Write(messageBytes, 0, messageBytes.Length);
            _stdOut.Flush();
        }


        private Dictionary<string, object> OpenCommandHandler(List<object> parameters)
        {
            IControlDevice ctrlDev = null;

            if (parameters.Count != 2)
                throw new ArgumentException("Open command requires 2 parameters");

            //Device type
            var deviceType = parameters[0] as string;
            // Device creation description
            var creationParams = parameters[1] as Dictionary<string, object>;
            // Only names listed in _supportedDeviceTypes can be opened; any other name becomes an
            // error response.
            if (!_supportedDeviceTypes.TryGetValue(deviceType, out Type type))
                throw new ArgumentException("Unsupported device type: " + deviceType);

            // Get constructors
            creationParams["lg"] = _logger;
            // Each constructor parameter is filled by name from the creation dictionary, with "lg"
            // injected just above. Example: ClimateChamber(lg, ip, port) needs "ip" and "port"
            // keys; a missing key throws KeyNotFoundException.
            var arguments = type.GetConstructors()
                .First()
                .GetParameters()
                .Select(p => creationParams[p.Name])
                .ToArray();

            try
            {
                /* Here we call CTOR of the  device(BB, CC, etc...) and thus create device connection instance, 
                 * and return it as a IControlDevice class. */
                ctrlDev = Activator.CreateInstance(type, arguments) as IControlDevice;
            } 
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the constructor's own exception, such as BlackBody's "Failed to find BB
                // device", so its message becomes the error text instead of the reflection
                // wrapper's.
                throw ex.InnerException;
            }

            // Create device reference
            DeviceReference device = new(ctrlDev);
            /* Save the device for later commands. */
            _activeDevices.Add(device.Id, device);

            // Logged only after the device is registered, so a failed constructor leaves neither a
            // log entry nor a map entry.
            _logger.Log($"Added new device reference: {ctrlDev.Type}, id: {device.Id}");

            return new()
            {
                ["reference_id"] = device.Id,
                ["status"] = "created"
            };
        }

        private Dictionary<string, object> CloseCommandHandler(List<object> parameters)
        {
            string deviceId = parameters[0] as string;
            /* If invalid device id or device inst., trown an exception. */
            if (!_activeDevices.Keys.Contains(deviceId))
                throw new KeyNotFoundException("Invalid device reference");

            // Removed from the map before Dispose runs, so if Dispose throws, the id is already
            // gone and the exception becomes the error response.
            var device = _activeDevices[deviceId];
            /* Forget about the device, since it will be destroyed.  */

            _activeDevices.Remove(deviceId);
            device.Device.Dispose();

            return new()
            {
                ["reference_id"] = deviceId,
                ["status"] = "closed"
            };
        }

        private Dictionary<string, object> ExecuteCommandHandler(List<object> parameters)
        {
            string deviceId = parameters[0] as string;
            string commandName = parameters[1] as string;
            List<object> commandParams = parameters[2] as List<object>;

            // An unknown or already closed reference id yields a KeyNotFoundException error
            // response.
            if (!_activeDevices.TryGetValue(deviceId, out DeviceReference deviceRef))
                throw new KeyNotFoundException("Invalid device reference");

            // Check if the requested command exists in the device controller's descriptor list i.e. BB
            if (!deviceRef.Device.SupportedCommands.TryGetValue(commandName, out CommandDefinition commandDef))
                throw new ArgumentException($"Unsupported command: {commandName}");

            /* Check parameter list. If not valid, an exception is alrewady encapsulated in the exception. */
            commandDef.ValidateParameters(commandParams);

            /* Execute concrete device's command, i.e. Blackbody's 'SetAbsoluteTemp' */
            return commandDef.Handler(commandParams);
        }
    }

    public class DeviceReference
    {
        public IControlDevice Device { get; }
        /// <summary>
        /// A new GUID string for each reference, so reopening the same physical device gives a
        /// different id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        public DeviceReference(IControlDevice device)
        {
            Device = device;
        }
    }

    /// <summary>
    /// Used only for serialization in SendResponse; Read just returns the JSON number as a float.
    /// </summary>
    public class CustomFloatConverter : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.GetSingle();
        }

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
        {
            // Round to 2 decimal places before writing
            double rounded = Math.Round(value, 2);
            // Example: 23.456f widens to about 23.4559994 and rounds to 23.46, which is written as
            // a double.
            writer.WriteNumberValue(rounded);
        }
    }
}
