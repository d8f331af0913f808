/*
 * Entry point of the command-line tool. It parses a single verb and its options with the
 * CommandLine library and hands off to the matching Commands method. A login without a password
 * asks for one with masked input. Activate and release check every name first and exit with code 1
 * if any is invalid. Otherwise each distinct application is handled in the order given. Exit code
 * 1 is used only for parse or validation failures; the results of the Commands calls are ignored.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using static SYSAFEN.Licensing.LicenseUtil.Applications;

namespace SYSAFEN.Licensing.LicenseUtil
{
    class Program
    {
        /// <summary>
        /// Username is required. Password is optional and gets prompted for when absent.
        /// </summary>
        private class LoginSubOptions
        {
            [Option('u', "username", Required = true,
              HelpText = "The user name to use for logging in.")]
            public string UserName { get; set; }

            [Option('p', "password", Required = false,
              HelpText = "The password. Not providing a password will ask for one interactively.")]
            public string Password { get; set; }
        }

        private class LogoutSubOptions
        {

        }

        private class ActivateSubOptions
        {
            /// <summary>
            /// Collects the remaining positional arguments as application names, for example
            /// "activate automap mosaic".
            /// </summary>
            [ValueList(typeof(List<string>))]
            public List<string> Applications { get; set; }

        }

        private class ReleaseSubOptions
        {
            /// <summary>
            /// Same positional name list as for activate.
            /// </summary>
            [ValueList(typeof(List<string>))]
            public List<string> Applications { get; set; }
        }

        private class ListSubOptions
        {

        }

        private class FixSubOptions
        {

        }

        /// <summary>
        /// The parser fills the property of whichever verb was given. LastParserState holds parse
        /// errors for the help text built by GetUsage.
        /// </summary>
        private class Options
        {
            [VerbOption("login", HelpText = "Login to the online server.")]
            public LoginSubOptions LoginVerb { get; set; }

            [VerbOption("logout", HelpText = "Logout from the online server.")]
            public LogoutSubOptions LogoutVerb { get; set; }

            [VerbOption("activate", HelpText = "Activate applications.")]
            public ActivateSubOptions ActivateVerb { get; set; }

            [VerbOption("release", HelpText = "Release applications.")]
            public ReleaseSubOptions ReleaseVerb { get; set; }

            [VerbOption("list", HelpText = "List licenses.")]
            public ListSubOptions ListVerb { get; set; }

            [VerbOption("fix", HelpText = "Fix broken licenses.")]
            public FixSubOptions FixVerb { get; set; }

            [ParserState]
            public IParserState LastParserState { get; set; }

            [HelpVerbOption(HelpText = "Display this help screen. Use 'LicenseUtil command_name help ' to show specific command help.")]
            public string GetUsage(string verb)
            {
                return HelpText.AutoBuild(this, verb);
            }

            [HelpOption(HelpText = "Display this help screen. Use 'LicenseUtil command_name help ' to show specific command help.")]
            public string GetUsage()
            {
                // The default parsing-errors handler adds any recorded parse errors to the general
                // help screen.
                return HelpText.AutoBuild(this,
                  (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
            }
        }

        static void Main(string[] args)
        {
            string invokedVerb = null;
            object invokedVerbInstance = null;
            var options = new Options();
            // Option names are matched without regard to case, and help and error output go to
            // standard error.
            var parser = new Parser(settings =>
            {
                settings.CaseSensitive = false;
                settings.HelpWriter = Console.Error;
            });
            // The callback records the verb's name and its sub-options object. Main then compares
            // that name and casts the object to the matching sub-options type.
            bool result = parser.ParseArguments(args, options, (verb, subOptions) =>
            {
                invokedVerb = verb;
                invokedVerbInstance = subOptions;
            });
            if (!result)
            {
                Environment.Exit(1);
            }

            if (invokedVerb == "login")
            {
                LoginSubOptions opt = (LoginSubOptions)invokedVerbInstance;

                // Both an omitted and an empty -p value lead to the interactive prompt.
                if (String.IsNullOrEmpty(opt.Password))
                    opt.Password = ReadPasswordFromConsole();

                Commands.Login(opt.UserName, opt.Password);
            }

            if (invokedVerb == "logout")
            {
                Commands.Logout();
            }

            if (invokedVerb == "activate")
            {
                // All names are validated before any service call, so one bad name aborts the
                // whole command.
                if (!ValidateApplicationNames(((ActivateSubOptions)invokedVerbInstance).Applications, out List<ApplicationName> applicationNames))
                {
                    Environment.Exit(1);
                }
                // Each application is handled on its own, so a failure on one does not stop the
                // rest.
                foreach (var appName in applicationNames)
                    Commands.Activate(appName);
            }

            if (invokedVerb == "release")
            {
                if (!ValidateApplicationNames(((ReleaseSubOptions)invokedVerbInstance).Applications, out List<ApplicationName> applicationNames))
                {
                    Environment.Exit(1);
                }
                foreach (var appName in applicationNames)
                    Commands.Release(appName);
            }

            if (invokedVerb == "list")
            {
                Commands.List();
            }

            if (invokedVerb == "fix")
            {
                Commands.Fix();
            }
        }

        static string GetValidApplicationNames()
        {
            // Gives the names in declaration order, joined as "Automap, ColorExtract, ...,
            // Mosaic".
            return String.Join(", ", Enum.GetNames(typeof(ApplicationName)));
        }

        /// <summary>
        /// For example, ["automap", "Auto Map", "foo"] gives validApps [Automap, Automap] and
        /// invalidApps ["foo"], so it returns false and lists the valid names. Without "foo" it
        /// returns true with validApps reduced to [Automap].
        /// </summary>
        static bool ValidateApplicationNames(List<string> applications, out List<ApplicationName> validApps)
        {
            validApps = new List<ApplicationName>();

            if (applications.Count == 0)
            {
                Console.WriteLine("Please supply at least one application name.");
                Console.WriteLine();
                Console.Write("Valid application names are: ");
                Console.WriteLine(GetValidApplicationNames());
                return false;
            }

            List<string> invalidApps = new List<string>();

            foreach (var appName in applications)
            {
                var validAppName = appName.TryGetApplicationName();
                
                if (!validAppName.HasValue)
                {
                    invalidApps.Add(appName);
                } else
                {
                    validApps.Add(validAppName.Value);
                }
            }

            // Distinct keeps the first occurrence of each value, so the order the user typed is
            // kept.
            validApps = validApps.Distinct().ToList();

            if (invalidApps.Count > 0)
            {
                Console.Write("The following are not valid application names: ");
                Console.WriteLine(String.Join(", ", invalidApps));
                Console.WriteLine();
                Console.Write("Valid application names are: ");
                Console.WriteLine(GetValidApplicationNames());
                return false;
            }

            if(validApps.Count == 0)
            {
                Console.WriteLine("No valid application names we given.");
                Console.WriteLine();
                Console.Write("Valid application names are: ");
                Console.WriteLine(GetValidApplicationNames());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads keys without echoing them and prints one asterisk per stored character. Every key
        /// other than Backspace and Enter is appended using its KeyChar. Backspace on an empty
        /// password does nothing.
        /// </summary>
        static string ReadPasswordFromConsole()
        {
            string pass = "";

            Console.Write("Enter your password: ");

            ConsoleKeyInfo key;

            do
            {
                key = Console.ReadKey(true);

                if (key.Key != ConsoleKey.Backspace && key.Key != ConsoleKey.Enter)
                {
                    pass += key.KeyChar;
                    Console.Write("*");
                } else
                {
                    if (key.Key == ConsoleKey.Backspace && pass.Length > 0)
                    {
                        pass = pass.Substring(0, (pass.Length - 1));
                        // Moves the cursor back, overwrites the last asterisk with a space, then
                        // moves back again.
                        Console.Write("\b \b");
                    }
                }                
            }
            // Stops Receving Keys Once Enter is Pressed
            while (key.Key != ConsoleKey.Enter);
            // Enter was read without echo, so the line break has to be written here.
            Console.WriteLine();

            return pass;
        }
    }
}
