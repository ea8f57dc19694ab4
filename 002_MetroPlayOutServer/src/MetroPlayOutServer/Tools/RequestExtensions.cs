/*
 * Reads the JSON bodies of alarm, alarm-clear, alive and live-stream requests. The three alarm
 * readers go through ReadSelector, which parses the body, copies the selector's type and value
 * into the caller's args and hands the parsed body back. Each reader then copies message fields
 * into args as strings and returns false when the selector or message is missing. Every reader
 * consumes the request stream, so a request can be parsed only once.
 */
using MetroPlayOutServer.ExternalEvents.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace MetroPlayOutServer.Tools
{
    /// <summary>
    /// Readers of the JSON bodies of the GOiCH and stream requests.
    /// </summary>
    internal static class RequestExtensions
    {
        /// <summary>
        /// {"selector":{"type":"line","value":1},"message":{"id":7,"text":"...","crc":"...","ttl":60}}
        /// </summary>
        public static bool ParseAlarm(this HttpListenerRequest request, Dictionary<string, string> args)
        {
            // When the result is false, args may already hold the selector entries written by
            // ReadSelector. Fields missing from message keep AlarmMessage's defaults, and numbers
            // are stored as text, so MessageId 7 becomes "7".
            var message = ReadSelector(request, args)?[AlarmMessage.NameStr]?.ToObject<AlarmMessage>();
            if (message == null)
                return false;
            args[AlarmMessage.IdStr] = message.MessageId.ToString();
            args[AlarmMessage.TextStr] = message.Text;
            args[AlarmMessage.CheckSumStr] = message.Checksum;
            args[AlarmMessage.DurationStr] = message.DurationSec.ToString();
            return true;
        }

        /// <summary>
        /// {"selector":{"type":"line","value":1},"message":{"id":7}}
        /// </summary>
        public static bool ParseAlarmClear(this HttpListenerRequest request, Dictionary<string, string> args)
        {
            var message = ReadSelector(request, args)?[AlarmMessage.NameStr]?.ToObject<AlarmMessage>();
            if (message == null)
                return false;
            args[AlarmMessage.IdStr] = message.MessageId.ToString();
            return true;
        }

        /// <summary>
        /// {"selector":{"type":"line","value":1}}
        /// </summary>
        public static bool ParseAlive(this HttpListenerRequest request, Dictionary<string, string> args)
        {
            return ReadSelector(request, args) != null;
        }

        /// <summary>
        /// {"selector":{"type":"line","value":1},"stream":{"input":2,"ttl":600}}; null for a body
        /// that is not JSON.
        /// </summary>
        public static JLiveStream ParseLiveStreamStart(this HttpListenerRequest request)
        {
            try
            {
                // Text that parses but lacks fields still gives an object with default values, and
                // an empty body also gives null.
                return JsonConvert.DeserializeObject<JLiveStream>(ReadBody(request));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Puts the selector's type and value into args and returns the body, or null when the
        /// body is not JSON with a selector.
        /// </summary>
        private static JObject ReadSelector(HttpListenerRequest request, Dictionary<string, string> args)
        {
            try
            {
                // For an empty body, or for JSON that is not an object such as an array,
                // JObject.Parse throws JsonReaderException, a JsonException, which the catch turns
                // into null.
                var body = JObject.Parse(ReadBody(request));
                var selector = body[Selector.NameStr]?.ToObject<Selector>();
                if (selector == null)
                    return null;
                args[Selector.TypeStr] = selector.Type;
                args[Selector.ValueStr] = selector.Value.ToString();
                return body;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            // Uses the request's declared encoding; disposing the reader also closes the input
            // stream.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
