// Stand-in for CommandLineParser 1.9's API as LicenseUtil's Program.cs calls it, written from its
// callers: the help screens built from the options' attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine.Text
{
    /// <summary>A help screen: a heading line followed by error, verb or option lines.</summary>
    public class HelpText
    {
        private readonly StringBuilder text = new StringBuilder();

        private HelpText()
        {
            var name = (Assembly.GetEntryAssembly() ?? typeof(HelpText).Assembly).GetName();
            text.AppendLine(name.Name + " " + name.Version);
            text.AppendLine();
        }

        /// <summary>
        /// Builds the help of the given verb: its options, after the errors of the last parse if
        /// there were any. A null or unknown verb gives the list of verbs.
        /// </summary>
        public static HelpText AutoBuild(object options, string verb)
        {
            var help = new HelpText();
            DefaultParsingErrorsHandler(options, help);
            var verbProperty = Parser.Marked<VerbOptionAttribute>(options.GetType())
                .Where(v => string.Equals(v.Value.LongName, verb, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Key)
                .FirstOrDefault();
            if (verbProperty == null)
            {
                help.AddVerbs(options);
            }
            else
            {
                help.AddLines(Parser.Marked<OptionAttribute>(verbProperty.PropertyType).Select(o => new KeyValuePair<string, string>(
                    "-" + o.Value.ShortName + ", --" + o.Value.LongName,
                    (o.Value.Required ? "Required. " : "") + o.Value.HelpText)));
            }
            return help;
        }

        /// <summary>
        /// Builds the general help: the heading, whatever <paramref name="onError"/> adds, then
        /// one line per verb and one for <c>help</c>.
        /// </summary>
        public static HelpText AutoBuild(object options, Action<HelpText> onError)
        {
            var help = new HelpText();
            onError?.Invoke(help);
            help.AddVerbs(options);
            return help;
        }

        /// <summary>Adds "ERROR(S):" and one line per error in the options' parser state, if it has any.</summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            var stateProperty = Parser.FindProperty<ParserStateAttribute>(options.GetType());
            var state = (IParserState)stateProperty?.GetValue(options);
            if (state == null || state.Errors.Count == 0)
            {
                return;
            }
            current.text.AppendLine("ERROR(S):");
            foreach (var error in state.Errors)
            {
                current.text.AppendLine("  " + error.Message);
            }
            current.text.AppendLine();
        }

        /// <summary>The help screen's text.</summary>
        public override string ToString()
        {
            return text.ToString();
        }

        /// <summary>The help screen's text, so help methods can return a <see cref="HelpText"/> as a string.</summary>
        public static implicit operator string(HelpText help)
        {
            return help?.ToString();
        }

        private void AddVerbs(object options)
        {
            var lines = Parser.Marked<VerbOptionAttribute>(options.GetType())
                .Select(v => new KeyValuePair<string, string>(v.Value.LongName, v.Value.HelpText))
                .ToList();
            var helpMethod = options.GetType().GetMethods()
                .Select(m => m.GetCustomAttribute<HelpVerbOptionAttribute>())
                .FirstOrDefault(a => a != null);
            if (helpMethod != null)
            {
                lines.Add(new KeyValuePair<string, string>("help", helpMethod.HelpText));
            }
            AddLines(lines);
        }

        private void AddLines(IEnumerable<KeyValuePair<string, string>> lines)
        {
            var list = lines.ToList();
            int width = list.Select(l => l.Key.Length).DefaultIfEmpty(0).Max() + 4;
            foreach (var line in list)
            {
                text.AppendLine("  " + line.Key.PadRight(width) + line.Value);
            }
        }
    }
}
