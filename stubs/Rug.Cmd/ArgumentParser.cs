// Stand-in for the console library's command line parser: a first positional argument, switches
// that take the next argument as their value, and a help mode.
using System;
using System.Collections.Generic;

namespace Rug.Cmd
{
    public abstract class Argument
    {
        public string Name { get; }

        public string Help { get; }

        public bool Defined { get; private set; }

        protected Argument(string name, string help)
        {
            this.Name = name;
            this.Help = help;
        }

        internal void SetValue(string value)
        {
            Parse(value);
            Defined = true;
        }

        protected abstract void Parse(string value);

        internal virtual string ValueHelp
        {
            get { return ""; }
        }
    }

    public class StringArgument : Argument
    {
        public string Value { get; private set; }

        public StringArgument(string name, string shortHelp, string help)
            : base(name, help)
        {
        }

        protected override void Parse(string value)
        {
            Value = value;
        }
    }

    public class EnumSwitch : Argument
    {
        private readonly Type enumType;

        public object Value { get; private set; }

        public EnumSwitch(string name, string help, Type enumType)
            : base(name, help)
        {
            this.enumType = enumType;
        }

        protected override void Parse(string value)
        {
            object result;

            if (Enum.TryParse(enumType, value, true, out result) == false || Enum.IsDefined(enumType, result) == false)
            {
                throw new ArgumentException(string.Format("'{0}' is not a {1} value ({2})", value, Name, ValueHelp));
            }

            Value = result;
        }

        internal override string ValueHelp
        {
            get { return string.Join(", ", Enum.GetNames(enumType)); }
        }
    }

    public class ArgumentParser
    {
        private readonly string appName;
        private readonly Dictionary<string, Argument> switches = new Dictionary<string, Argument>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> switchKeys = new List<string>();

        public string AboutTitleText { get; set; }

        public Argument FirstArgument { get; set; }

        /// <summary>
        /// Set when the arguments asked for help, which Parse has then written.
        /// </summary>
        public bool HelpMode { get; private set; }

        public ArgumentParser(string appName, string title)
        {
            this.appName = appName;
            this.AboutTitleText = title;
        }

        /// <summary>
        /// The switch is given as prefix and key (e.g. "-V") or as prefix and name (e.g. "-Verbosity").
        /// </summary>
        public void Add(string prefix, string key, string name, Argument argument)
        {
            switches[prefix + key] = argument;
            switches[prefix + name] = argument;
            switchKeys.Add(prefix + key);
        }

        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                Argument argument;

                if (arg == "-?" || arg == "/?" || arg == "-help" || arg == "--help")
                {
                    HelpMode = true;
                    WriteHelp();
                    return;
                }
                else if (switches.TryGetValue(arg, out argument))
                {
                    if (i + 1 == args.Length)
                    {
                        throw new ArgumentException("Missing value for " + arg);
                    }

                    argument.SetValue(args[++i]);
                }
                else if (FirstArgument != null && FirstArgument.Defined == false && arg.StartsWith("-") == false)
                {
                    FirstArgument.SetValue(arg);
                }
                else
                {
                    throw new ArgumentException("Unexpected argument '" + arg + "'");
                }
            }
        }

        private void WriteHelp()
        {
            RugConsole.WriteLine(ConsoleColorExt.White, AboutTitleText);
            RugConsole.Write(ConsoleColorExt.Gray, "Usage: " + appName);

            if (FirstArgument != null)
            {
                RugConsole.Write(ConsoleColorExt.Gray, " <" + FirstArgument.Name + ">");
            }

            foreach (string key in switchKeys)
            {
                RugConsole.Write(ConsoleColorExt.Gray, " [" + key + " <" + switches[key].Name + ">]");
            }

            RugConsole.WriteLine(ConsoleColorExt.Gray, "");

            if (FirstArgument != null)
            {
                WriteHelpItem(FirstArgument.Name, FirstArgument);
            }

            foreach (string key in switchKeys)
            {
                WriteHelpItem(key, switches[key]);
            }
        }

        private static void WriteHelpItem(string key, Argument argument)
        {
            RugConsole.Write(ConsoleColorExt.Yellow, "  " + key.PadRight(20));
            RugConsole.Write(ConsoleColorExt.Gray, argument.Help);

            if (argument.ValueHelp.Length > 0)
            {
                RugConsole.Write(ConsoleColorExt.Gray, " (" + argument.ValueHelp + ")");
            }

            RugConsole.WriteLine(ConsoleColorExt.Gray, "");
        }
    }
}
