/*
 * Runs a request loop over two streams. Each message is a 4-byte length prefix followed by that
 * many bytes of UTF-8 JSON. ProcessMessage dispatches each message to the open, close or execute
 * handler and always writes one length-prefixed JSON response with the same Id. Open devices are
 * kept in _activeDevices under a GUID string. Close and execute look devices up there, and execute
 * forwards to the device's own command table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text;
using System.Reflection;
using DaemonDevice.Modules;
using System.IO.Pipes;

namespace DeviceDaemon.Modules
{

    public class Daemon
    {
        private readonly Dictionary<string, DeviceReference> _activeDevices = new Dictionary<string, DeviceReference>();
        /// <summary>
        /// Maps the device type string used by "open" to the class that Activator instantiates.
        /// </summary>
        private readonly Dictionary<string, Type> _supportedDeviceTypes = new Dictionary<string, Type>
        {
            ["BlackBody"] = typeof(BlackBody),
            ["ClimateChamber"] = typeof(ClimateChamber),
            ["MotorRail"] = typeof(MotorRail),
            ["BidentifierMwir"] = typeof(BidentifierMwir)
        };
        private readonly Stream _stdIn;
        private readonly Stream _stdOut;
        private readonly Logger _logger;
        private readonly Dictionary<string, CommandDefinition> _commandHandlers;

        public Daemon(Stream stdIn, Stream stdOut, string logPath)
        {
            _stdIn = stdIn;
            _stdOut = stdOut;
            _logger = new Logger(logPath);

            _commandHandlers = new Dictionary<string, CommandDefinition>()
            {
                ["open"] = new CommandDefinition(
                    OpenCommandHandler,
                    new List<Type>
                    {
                        typeof(string), typeof(Dictionary<string, object>)
                    }
                ),
                ["close"] = new CommandDefinition(
                    CloseCommandHandler,
                    new List<Type> { typeof(string) }
                ),
                ["execute"] = new CommandDefinition(
                    ExecuteCommandHandler,
                    new List<Type>
                    {
                        typeof(string), typeof(string), typeof(List<object>)
                    }
                )
            };
        }

        /// <summary>
        /// Handler errors are caught inside ProcessMessage, so the loop ends only on failures in
        /// reading, deserializing or writing responses. One example is EndOfStreamException when
        /// the input closes.
        /// </summary>
        public void Run()
        {
            _logger.Log("Daemon started");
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
            var lenBuffer = new byte[4];
            var lenRead = 0;
            while (lenRead < 4)
            {
                var count = _stdIn.Read(lenBuffer, lenRead, 4 - lenRead);
                if (count == 0) throw new EndOfStreamException("Input stream closed");
                lenRead += count;
            }
            foreach (byte b in lenBuffer)
            {
                _logger.Log($"len byte: 0x{b:X}"); // Hex format
            }
            // BitConverter uses host byte order; reversing first means a little-endian host reads
            // the prefix as big-endian. For example, 00 00 01 2C gives 300.
            Array.Reverse(lenBuffer);
            var length = BitConverter.ToInt32(lenBuffer, 0);
            _logger.Log($"Got new msg len: {length}");
            var buffer = new byte[length];
            var read = 0;
            while (read < length)
            {
                var count = _stdIn.Read(buffer, read, length - read);
                // If the stream ends early, the remaining bytes stay zero and the whole buffer is
                // still decoded.
                if (count == 0) break;
                read += count;
            }
            _logger.Log($"Got new buffer with len: {buffer.Length}");
            var jsonString = Encoding.UTF8.GetString(buffer);
            _logger.Log(jsonString);
            return JsonSerializer.Deserialize<Message>(jsonString);
        }

        /// <summary>
        /// Status stays "error" unless the handler returns. The finally block sends a response even
        /// when a command fails, so the caller always gets a reply for each request.
        /// </summary>
        private void ProcessMessage(Message message)
        {
            var response = new Response { Id = message.Id, Type = "response", Status = "error" };

            try
            {
                response.Status = "error";
                if (!_commandHandlers.TryGetValue(message.Data.CommandName, out var cmdDefinition))
                {
                    throw new Exception($"Unknown command: {message.Data.CommandName} ");
                }

                // Each raw parameter is converted by ParameterParser before the handler sees it.
                // These top-level handlers are invoked without ValidateParameters, so they check
                // their own inputs.
                var parameters = message.Data.Params.Select(p => ParameterParser.ParseParameter(p)).ToList();
                var result = cmdDefinition.Handler.Invoke(parameters);
                // success if no failed request.
                response.Status = "success";
                response.Data = result;
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
                _logger.Log($"Command failed: {ex}");
            }
            finally
            {
                SendResponse(response);
            }
        }

        private void SendResponse(Response response)
        {
            var json = JsonSerializer.Serialize(response);
            var bytes = Encoding.UTF8.GetBytes(json);
            // Same byte-order reversal as ReadMessage, so the length prefix goes out in the order
            // the reader expects.
            var lenBuffer = BitConverter.GetBytes(bytes.Length);
            Array.Reverse(lenBuffer); // Windows likes to disagree about endinness
            _stdOut.Write(lenBuffer, 0, 4);
            _stdOut.Write(bytes, 0, bytes.Length);
            _stdOut.Flush();
        }
        private Dictionary<string, object> OpenCommandHandler(List<object> parameters)
        {
            IControlDevice device = null;
            if (parameters.Count != 2)
            {
                throw new ArgumentException("Open command requires 2 parameters");
            }
            var deviceType = parameters[0] as string;
            var creationParams = parameters[1] as Dictionary<string, object>;
            if (!_supportedDeviceTypes.TryGetValue(deviceType, out var type))
            {
                throw new ArgumentException($"Unsupported device type: {deviceType}");
            }
            // Injects the logger under "lg" so it can fill the constructor parameter of that name.
            creationParams["lg"] = this._logger;
            // Constructor arguments are taken from creationParams by parameter name, in the order
            // given by the first constructor found. ClimateChamber needs "ip" and "port", and
            // MotorRail needs "serialNumber". A missing key throws KeyNotFoundException.
            var requiredParams = type.GetConstructors().First().GetParameters().Select(p => creationParams[p.Name]).ToArray();

            try
            {
                 // Activator wraps constructor exceptions in TargetInvocationException. Rethrowing
                 // the inner one puts the device's own message into the response.
                 device = Activator.CreateInstance(type, requiredParams) as IControlDevice;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Unwraps exception if error occurred in contructor
                throw ex.InnerException;
            }
            var deviceRef = new DeviceReference(device);
            _activeDevices.Add(deviceRef.Id, deviceRef);
            _logger.Log("Added new device reference: " + device.Type + ", id: " + deviceRef.Id);
            return new Dictionary<string, object>
            {
                ["reference_id"] = deviceRef.Id,
                ["status"] = "created"
            };
        }
        private Dictionary<string, object> CloseCommandHandler(List<object> parameters)
        {
            var referenceId = parameters[0] as string;
            if (!_activeDevices.Keys.Contains(referenceId))
            {
                throw new KeyNotFoundException("Invalid device reference");
            }
            var activeDevice = _activeDevices[referenceId];
            // The entry is removed before Dispose, so the reference is gone even if disposing
            // throws.
            _activeDevices.Remove(referenceId);
            activeDevice.Device.Dispose();

            return new Dictionary<string, object>
            {
                ["reference_id"] = referenceId,
                ["status"] = "closed"
            };
        }

        private Dictionary<string, object> ExecuteCommandHandler(List<object> parameters)
        {
            var referenceId = parameters[0] as string;
            var command = parameters[1] as string;
            var args = parameters[2] as List<object>;
            if (!_activeDevices.TryGetValue(referenceId, out var activeDevice))
            {
                throw new KeyNotFoundException("Invalid device reference");
            }
            if (!activeDevice.Device.SupportedCommands.TryGetValue(command, out var cmdDefinition))
            {
                throw new ArgumentException($"Unsupported command: {command}");
            }
            // Unlike the top-level commands, device commands are type-checked here against the
            // device's CommandDefinition before the handler runs.
            cmdDefinition.ValidateParameters(args);
            return cmdDefinition.Handler.Invoke(args);
        }
        private delegate Dictionary<string, object> CommandHandler(List<object> parameters);
    }
}
