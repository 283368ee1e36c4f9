using System;
using System.Collections.Generic;

namespace PdbRestorer
{
    /// <summary>
    /// Collects arguments by name, keeping every value given for a repeated name in the order it
    /// appeared.
    /// </summary>
    class CommandLineArguments
    {
        private Dictionary<string, List<string>> _args = new Dictionary<string, List<string>>();

        public CommandLineArguments(string[] args)
        {
            /* The Visual Studio debugger doesn't debug the earliest procesing of the Main method. It does debugging when you re-enter the Main method
             * after this ReadKey method is does beginning the processing.  Then it let's you step through the full processing of the Main method.
             */
            Console.Write("Type any key...");
            // Blocks until a key is pressed, so constructing this class always waits for console
            // input.
            Console.ReadKey();
            Console.WriteLine();

            //for every arg
            foreach (string rawArg in args)
            {
                //replace '-' with '/'
                string arg = rawArg.StartsWith('/') || rawArg.StartsWith('-') ? '/' + rawArg.Substring(1) : rawArg;

                //does it have a colon
                int colon = arg.IndexOf(':');

                string argName, argValue;
                if (colon == -1)
                {
                    //it doesn't have a colon, so no value
                    //name is after the optional '/'
                    argName = arg.StartsWith('/') ? arg.Substring(1) : arg;
                    // A flag with no colon is stored with a null value, so callers can test
                    // presence by name alone.
                    argValue = null;
                }
                else
                {
                    //it has a colon
                    //name is before the colon (and after the optional '/')
                    //value is after the colon
                    int argNameStart = arg[0] == '/' ? 1 : 0;
                    argName = arg.Substring(argNameStart, colon - argNameStart);
                    // Only the first colon splits, so "/out:c:\x" gives name "out" and value
                    // "c:\x".
                    argValue = arg.Substring(colon + 1);
                }

                //is there already an arg with that name?
                List<string> argValues;
                // Names are compared case-sensitively by the default dictionary comparer, so
                // "/Out" and "/out" are separate.
                if (!_args.TryGetValue(argName, out argValues))
                {
                    //not already an arg with that name, so add it
                    _args.Add(argName, argValues = new List<string>());
                }

                //add the value to the list for that arg
                argValues.Add(argValue);
            }
        }

        internal bool TryGetValue(string key, out string value)
        {
            List<string> values;
            if (_args.TryGetValue(key, out values))
            {
                // Only the first value is returned when a name was repeated; later ones are kept
                // but never read here.
                value = values[0];
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }
    }
}
