/*
 * Turns an array of command-line arguments into a key/value dictionary by splitting each argument
 * at its first '='. Parse handles the arguments in order, lower-cases keys unless told to keep
 * case, and throws on a repeated key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolroNor.CommandLine
{
    // CommandLineDictionary is just a dictionary marked as Serializable.
    [Serializable]
    public class CommandLineDictionary : Dictionary<string, string>
    {
        /// <summary>
        /// Serialization constructor that passes the stored data to the base dictionary.
        /// </summary>
        protected CommandLineDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public CommandLineDictionary()
        {
        }
    }

    public static class Parser
    {
        public static CommandLineDictionary Parse(string[] args, bool caseSensitive)
        {
            var output = new CommandLineDictionary();

            foreach (var arg in args)
            {
                string key = "";
                string value = "";
                // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c", and "=v"
                // gives an empty key.
                int valSep = arg.IndexOf("=", StringComparison.Ordinal);
                if (valSep == -1)
                {
                    key = arg;
                }
                else
                {
                    key = arg.Substring(0, valSep);
                    // Both "name=" and a bare "name" end with an empty value, so the result cannot
                    // tell them apart.
                    if (arg.Length > valSep + 1)
                    {
                        value = arg.Substring(valSep + 1, arg.Length - valSep - 1);
                    }
                }
                
                if (!caseSensitive)
                {
                    // Lower-casing with the invariant culture maps the same argument to the same
                    // key whatever the machine's culture settings.
                    key = key.ToLower(CultureInfo.InvariantCulture);
                }

                // This check runs after lower-casing, so "/X" and "/x" count as the same key when
                // caseSensitive is false.
                if (output.ContainsKey(key))
                {
                    throw new ArgumentException(string.Format(
                        "The command line argument '{0}' was used multiple times. Please make sure that it is only specified once.", key));
                }

                output.Add(key, value);
            }

            return output;
        }
    }
}
