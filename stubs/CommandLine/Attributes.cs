// Stand-in for CommandLineParser 1.9's API as LicenseUtil's Program.cs calls it, written from its
// callers: the attributes that mark verbs, options, value lists, the parser state and help methods.
using System;

namespace CommandLine
{
    /// <summary>
    /// Marks a property whose type holds the options of a verb; the parser fills it when the verb
    /// is given as the first argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class VerbOptionAttribute : Attribute
    {
        /// <summary>Creates the attribute for the verb with the given name.</summary>
        public VerbOptionAttribute(string longName)
        {
            LongName = longName;
        }

        /// <summary>The verb's name as typed on the command line.</summary>
        public string LongName { get; }

        /// <summary>The line shown for the verb in the help screen.</summary>
        public string HelpText { get; set; }
    }

    /// <summary>Marks a string property that is set from <c>-x VALUE</c> or <c>--long VALUE</c>.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        /// <summary>Creates the attribute with the option's one letter and long names.</summary>
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        /// <summary>The one letter name, used as <c>-x</c>.</summary>
        public char ShortName { get; }

        /// <summary>The long name, used as <c>--name</c>.</summary>
        public string LongName { get; }

        /// <summary>Whether leaving the option out is a parsing error.</summary>
        public bool Required { get; set; }

        /// <summary>The line shown for the option in the help screen.</summary>
        public string HelpText { get; set; }
    }

    /// <summary>Marks a list property that receives every argument which is not an option or its value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValueListAttribute : Attribute
    {
        /// <summary>Creates the attribute with the list type the parser creates.</summary>
        public ValueListAttribute(Type concreteListType)
        {
            ConcreteType = concreteListType;
        }

        /// <summary>The list type the parser creates; it must implement <see cref="System.Collections.IList"/>.</summary>
        public Type ConcreteType { get; }
    }

    /// <summary>Marks an <see cref="IParserState"/> property that the parser sets and fills with errors.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParserStateAttribute : Attribute
    {
    }

    /// <summary>Marks the method without parameters that returns the general help screen.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute
    {
        /// <summary>The description of the help option.</summary>
        public string HelpText { get; set; }
    }

    /// <summary>Marks the method taking a verb name that returns the help screen of the <c>help</c> verb.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpVerbOptionAttribute : Attribute
    {
        /// <summary>The line shown for the <c>help</c> verb in the help screen.</summary>
        public string HelpText { get; set; }
    }
}
