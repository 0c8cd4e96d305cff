/*
 * Carries interface calls to the scanning service over TCP. The proxy serializes the method name
 * and arguments, sends them on a new connection for each call, and turns the one-line reply into
 * either the return value or an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace InterceptorContext.Controllers
{
    /// <summary>
    /// Client of the scanning service: each call on the service interface is one JSON line over
    /// TCP, {"Method":"Interface.Method","Arguments":[...]}, answered by one line, {"Result":...}
    /// or {"Error":"..."}. Socket and I/O failures are thrown as they come.
    /// </summary>
    public class RemoteServiceProxy : DispatchProxy
    {
        /// <summary>
        /// The timeout applies to each send and each receive on the socket, not to the call as a
        /// whole.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);
        private string _address;

        /// <summary>
        /// The address is set after DispatchProxy creates the instance, since the proxy is built
        /// without constructor arguments.
        /// </summary>
        public static T Create<T>(string address) where T : class
        {
            var proxy = Create<T, RemoteServiceProxy>();
            ((RemoteServiceProxy)(object)proxy)._address = address;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var request = JsonSerializer.Serialize(new
            {
                Method = targetMethod.DeclaringType.Name + "." + targetMethod.Name,
                Arguments = targetMethod.GetParameters().Select((parameter, i) => JsonSerializer.SerializeToElement(args[i], parameter.ParameterType)).ToArray()
            });

            // Splitting at the last colon turns "localhost:7340" into host "localhost" and port
            // 7340.
            var separator = _address.LastIndexOf(':');
            using (var client = new TcpClient())
            {
                client.ReceiveTimeout = client.SendTimeout = (int)CallTimeout.TotalMilliseconds;
                client.Connect(_address.Substring(0, separator), int.Parse(_address.Substring(separator + 1)));
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.WriteLine(request);
                    writer.Flush();

                    // A connection closed before a full reply line arrives becomes an IOException.
                    var line = reader.ReadLine() ?? throw new IOException("The scanning service closed the connection.");
                    using (var response = JsonDocument.Parse(line))
                    {
                        JsonElement element;
                        if (response.RootElement.TryGetProperty("Error", out element))
                        {
                            // A service-side error arrives as text and is raised as an
                            // InvalidOperationException carrying that text.
                            throw new InvalidOperationException("The scanning service failed: " + element.GetString());
                        }

                        // The Result value is converted to the called method's declared return
                        // type.
                        return response.RootElement.GetProperty("Result").Deserialize(targetMethod.ReturnType);
                    }
                }
            }
        }
    }
}
