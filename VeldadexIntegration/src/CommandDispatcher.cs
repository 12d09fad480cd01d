/*
 * Routes command messages to handlers registered by command name, using one static concurrent map
 * that all callers share. RegisterType wraps a typed handler in an untyped delegate and records
 * its parameter type. HandleCommand looks up the entry by the message's MessageType, deserializes
 * the JSON text of Params into that type and then invokes the handler, so a handler must be
 * registered under the exact string that messages carry.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace Veldadex.Integration
{
    public static class CommandDispatcher
    {
        private static readonly ConcurrentDictionary<string, CommandMapping> CommandMappings = new ConcurrentDictionary<string, CommandMapping>();
        public delegate void Handler(object val);

        public delegate void Handler<in T>(T val);

        public class CommandMapping
        {
            public Type ParamType { get; set; }
            public Handler Method { get; set; }
        }

        /// <summary>
        /// Registering a name that is already present replaces its mapping, so the last
        /// registration wins.
        /// </summary>
        public static void RegisterType<T>(string cmdName,  Handler<T> handler)
        {
            Handler commandMethod = obj => handler((T) obj);
            var mapping = new CommandMapping {ParamType = typeof(T), Method = commandMethod};

            //add command mapping
            if (!CommandMappings.ContainsKey(cmdName))
                CommandMappings.TryAdd(cmdName, mapping);
            else
                CommandMappings[cmdName] = mapping;
        }

        public static bool HandleCommand(CmdMessage msg)
        {
            var result = false;
            var mapping = GetCommandMapping(msg.MessageType);
            // An unregistered MessageType returns false before any deserialization is attempted.
            if (mapping == null)
                return false;
            //convert message params to object of the right type
            var obj = JsonConvert.DeserializeObject(msg.Params.ToString(), mapping.ParamType);
            //run the command method
            if (mapping.Method != null)
            {
                mapping.Method(obj);
                result = true;
            }

            return result;
        }

        private static CommandMapping GetCommandMapping(string cmdName)
        {
            CommandMappings.TryGetValue(cmdName, out var mapping);
            return mapping;
        }
    }
}
