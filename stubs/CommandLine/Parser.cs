// Stand-in for CommandLineParser 1.9's API as LicenseUtil's Program.cs calls it, written from its
// callers: the parser state, and a parser for "VERB [-x VALUE | --long[=]VALUE | WORD]...".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    /// <summary>Settings of a <see cref="Parser"/>.</summary>
    public class ParserSettings
    {
        /// <summary>Whether verb and option names must match in case. Defaults to true.</summary>
        public bool CaseSensitive { get; set; } = true;

        /// <summary>Where help screens are written; nothing is written when null.</summary>
        public TextWriter HelpWriter { get; set; }
    }

    /// <summary>Parses verb command lines into option objects.</summary>
    public class Parser
    {
        private readonly ParserSettings settings = new ParserSettings();

        /// <summary>Creates a parser whose settings are set by the given action.</summary>
        public Parser(Action<ParserSettings> configuration)
        {
            configuration?.Invoke(settings);
        }

        /// <summary>
        /// Fills the sub-options of the verb given first and passes the verb's declared name and them
        /// to <paramref name="onVerbCommand"/>. No verb, <c>help</c> or an error: writes help, false.
        /// </summary>
        public bool ParseArguments(string[] args, object options, Action<string, object> onVerbCommand)
        {
            var comparison = settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var state = new ParserState();
            FindProperty<ParserStateAttribute>(options.GetType())?.SetValue(options, state);

            if (args.Length == 0 || (args.Length == 1 && string.Equals(args[0], "help", comparison)))
            {
                WriteHelp(options, typeof(HelpOptionAttribute));
                return false;
            }
            if (string.Equals(args[0], "help", comparison))
            {
                WriteHelp(options, typeof(HelpVerbOptionAttribute), args[1]);
                return false;
            }

            var verb = Marked<VerbOptionAttribute>(options.GetType()).FirstOrDefault(v => string.Equals(v.Value.LongName, args[0], comparison));
            if (verb.Key == null)
            {
                state.Errors.Add(new ParsingError("Verb '" + args[0] + "' is not recognised."));
                WriteHelp(options, typeof(HelpOptionAttribute));
                return false;
            }

            object subOptions = Activator.CreateInstance(verb.Key.PropertyType);
            verb.Key.SetValue(options, subOptions);
            ParseVerbArguments(args.Skip(1).ToList(), subOptions, comparison, state.Errors);
            if (state.Errors.Count > 0)
            {
                WriteHelp(options, typeof(HelpVerbOptionAttribute), verb.Value.LongName);
                return false;
            }

            onVerbCommand(verb.Value.LongName, subOptions);
            return true;
        }

        /// <summary>Fills the sub-options from the words after the verb and adds the errors found.</summary>
        private static void ParseVerbArguments(List<string> words, object subOptions, StringComparison comparison, IList<ParsingError> errors)
        {
            var optionList = Marked<OptionAttribute>(subOptions.GetType()).ToList();
            var given = new HashSet<PropertyInfo>();
            var valueListProperty = FindProperty<ValueListAttribute>(subOptions.GetType());
            IList values = null;
            if (valueListProperty != null)
            {
                values = (IList)Activator.CreateInstance(valueListProperty.GetCustomAttribute<ValueListAttribute>().ConcreteType);
                valueListProperty.SetValue(subOptions, values);
            }

            for (int i = 0; i < words.Count; i++)
            {
                string word = words[i];
                KeyValuePair<PropertyInfo, OptionAttribute> option;
                string value = null;
                if (word.StartsWith("--"))
                {
                    string name = word.Substring(2);
                    int equals = name.IndexOf('=');
                    if (equals >= 0)
                    {
                        value = name.Substring(equals + 1);
                        name = name.Substring(0, equals);
                    }
                    option = optionList.FirstOrDefault(o => string.Equals(o.Value.LongName, name, comparison));
                }
                else if (word.StartsWith("-") && word.Length > 1)
                {
                    option = optionList.FirstOrDefault(o => string.Equals(o.Value.ShortName.ToString(), word.Substring(1), comparison));
                }
                else
                {
                    if (values == null)
                    {
                        errors.Add(new ParsingError("Unexpected value '" + word + "'."));
                    }
                    else
                    {
                        values.Add(word);
                    }
                    continue;
                }

                if (option.Key == null)
                {
                    errors.Add(new ParsingError("Option '" + word + "' is unknown."));
                    continue;
                }
                if (value == null)
                {
                    if (i + 1 >= words.Count)
                    {
                        errors.Add(new ParsingError("Option '" + word + "' needs a value."));
                        continue;
                    }
                    value = words[++i];
                }
                option.Key.SetValue(subOptions, value);
                given.Add(option.Key);
            }

            foreach (var option in optionList.Where(o => o.Value.Required && !given.Contains(o.Key)))
            {
                errors.Add(new ParsingError("Required option '-" + option.Value.ShortName + ", --" + option.Value.LongName + "' is missing."));
            }
        }

        /// <summary>Calls the options' help method marked with the given attribute and writes its result.</summary>
        private void WriteHelp(object options, Type attributeType, params object[] arguments)
        {
            var method = options.GetType().GetMethods().FirstOrDefault(m => m.IsDefined(attributeType));
            if (method != null && settings.HelpWriter != null)
            {
                settings.HelpWriter.Write(method.Invoke(options, arguments));
            }
        }

        /// <summary>The first property of the type marked with the attribute, or null.</summary>
        internal static PropertyInfo FindProperty<T>(Type type) where T : Attribute
        {
            return Marked<T>(type).Select(p => p.Key).FirstOrDefault();
        }

        /// <summary>The properties of the type marked with the attribute, with it, in declaration order.</summary>
        internal static IEnumerable<KeyValuePair<PropertyInfo, T>> Marked<T>(Type type) where T : Attribute
        {
            return type.GetProperties()
                .Select(p => new KeyValuePair<PropertyInfo, T>(p, p.GetCustomAttribute<T>()))
                .Where(p => p.Value != null)
                .OrderBy(p => p.Key.MetadataToken);
        }
    }

    /// <summary>The outcome of a parse, set on the options' <see cref="ParserStateAttribute"/> property.</summary>
    public interface IParserState
    {
        /// <summary>The errors found by the parser; empty when parsing succeeded.</summary>
        IList<ParsingError> Errors { get; }
    }

    /// <summary>One problem found in the command line.</summary>
    public class ParsingError
    {
        /// <summary>Creates an error with the given description.</summary>
        public ParsingError(string message)
        {
            Message = message;
        }

        /// <summary>The description shown in the help screen.</summary>
        public string Message { get; }
    }

    /// <summary>The parser state the parser creates.</summary>
    internal class ParserState : IParserState
    {
        /// <summary>The errors found by the parser.</summary>
        public IList<ParsingError> Errors { get; } = new List<ParsingError>();
    }
}
