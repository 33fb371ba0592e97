/*
 * Describes a property as a command-line argument for CommandLineArgumentsParser: positional,
 * named or set by flags, with a description and an optional default.
 */
using System;

namespace Zalnovel.Platform
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineArgumentAttribute : Attribute
    {
        /// <summary>
        /// Arguments made through this constructor are marked as values and are never optional.
        /// </summary>
        public CommandLineArgumentAttribute(int position, string description)
        {
            Position = position;
            Flags = CommandLineArgumentFlags.Value;
            Description = description;
        }

        /// <summary>
        /// Named arguments keep Flags at zero, so the parser treats them as required.
        /// </summary>
        public CommandLineArgumentAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// With no name or position, the parser treats the property as positional and orders it
        /// after the numbered ones.
        /// </summary>
        public CommandLineArgumentAttribute(CommandLineArgumentFlags flags, string description)
        {
            Flags = flags;
            Description = description;
        }

        public CommandLineArgumentAttribute(CommandLineArgumentFlags flags, string description, string defaultValue)
            : this(flags, description)
        {
            // The parser gives this value to an optional positional argument that is absent.
            DefaultValue = defaultValue;
        }

        public int? Position { get; private set; }
        public string Name { get; private set; }
        public CommandLineArgumentFlags Flags { get; private set; }
        public string Description { get; private set; }
        public string DefaultValue { get; private set; }

        public bool IsOptional
        {
            get { return (Flags & CommandLineArgumentFlags.Optional) != 0; }
        }
    }
}
