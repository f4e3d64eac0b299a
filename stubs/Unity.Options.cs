// Stand-in for the Unity.Options library: the option attributes and a parser that fills the public
// static fields of each [ProgramOptions] class from `--name=value`, `-alias=value` and `--flag` arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Unity.Options
{
    /// <summary>
    /// Arguments are bound to the public static fields of every class marked ProgramOptions. An
    /// argument starting with a dash loses its leading dashes and is split at its first '='. Its
    /// name must equal the field name in dashed lower case (SearchDirectory gives search-directory)
    /// or the field's alias. A bare flag sets a bool field to true, array and list fields gain one
    /// element per occurrence, and other fields take the converted value. Arguments that match no
    /// field, and non-bool ones without a value, are returned unhandled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProgramOptionsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HelpDetailsAttribute : Attribute
    {
        public readonly string Summary;

        public HelpDetailsAttribute(string summary)
        {
            Summary = summary;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OptionAliasAttribute : Attribute
    {
        public readonly string Name;

        public OptionAliasAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideFromHelpAttribute : Attribute
    {
    }

    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args)
        {
            return args.Any(a => a == "--help" || a == "-h");
        }

        /// <summary>Lists every option not marked [HideFromHelp], with its alias and help text.</summary>
        public static void DisplayHelp(Assembly assembly)
        {
            Console.WriteLine("Options:");
            foreach (var field in OptionFields(assembly).Where(f => f.GetCustomAttribute<HideFromHelpAttribute>() == null))
            {
                var alias = field.GetCustomAttribute<OptionAliasAttribute>();
                var name = OptionNameFor(field.DeclaringType, field.Name) + (alias != null ? ", -" + alias.Name : "");
                Console.WriteLine("  {0,-36} {1}", name, field.GetCustomAttribute<HelpDetailsAttribute>()?.Summary);
            }
        }

        /// <summary>
        /// Fills the option fields and returns the arguments that name no option or lack a value.
        /// customParser converts a value first; when it returns null, strings, bools and enums are
        /// converted here.
        /// </summary>
        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeReferencedAssemblies, Func<Type, string, object> customParser)
        {
            var fields = OptionFields(assembly).ToList();
            var unhandled = new List<string>();
            foreach (var arg in args)
            {
                var parts = arg.TrimStart('-').Split(new[] { '=' }, 2);
                var field = arg.StartsWith("-") ? fields.FirstOrDefault(f => Matches(f, parts[0])) : null;
                var value = parts.Length > 1 ? parts[1] : null;
                if (field == null || (value == null && field.FieldType != typeof(bool)))
                {
                    unhandled.Add(arg);
                    continue;
                }
                if (field.FieldType == typeof(bool))
                    field.SetValue(null, value == null || bool.Parse(value));
                else if (field.FieldType.IsArray)
                {
                    var old = (Array)field.GetValue(null) ?? Array.CreateInstance(field.FieldType.GetElementType(), 0);
                    var array = Array.CreateInstance(field.FieldType.GetElementType(), old.Length + 1);
                    old.CopyTo(array, 0);
                    array.SetValue(Convert(field.FieldType.GetElementType(), value, customParser), old.Length);
                    field.SetValue(null, array);
                }
                else if (typeof(IList).IsAssignableFrom(field.FieldType))
                {
                    var list = (IList)field.GetValue(null) ?? (IList)Activator.CreateInstance(field.FieldType);
                    list.Add(Convert(field.FieldType.GetGenericArguments()[0], value, customParser));
                    field.SetValue(null, list);
                }
                else
                    field.SetValue(null, Convert(field.FieldType, value, customParser));
            }
            return unhandled;
        }

        /// <summary>The field name in lower case with a dash before each inner capital, after two dashes.</summary>
        public static string OptionNameFor(Type type, string fieldName)
        {
            var name = new StringBuilder("--");
            for (var i = 0; i < fieldName.Length; i++)
            {
                if (i > 0 && char.IsUpper(fieldName[i]))
                    name.Append('-');
                name.Append(char.ToLowerInvariant(fieldName[i]));
            }
            return name.ToString();
        }

        static IEnumerable<FieldInfo> OptionFields(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<ProgramOptionsAttribute>() != null)
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));
        }

        static bool Matches(FieldInfo field, string name)
        {
            return OptionNameFor(field.DeclaringType, field.Name) == "--" + name || field.GetCustomAttribute<OptionAliasAttribute>()?.Name == name;
        }

        static object Convert(Type type, string value, Func<Type, string, object> customParser)
        {
            var result = customParser?.Invoke(type, value);
            if (result != null)
                return result;
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            return System.Convert.ChangeType(value, type);
        }
    }
}
