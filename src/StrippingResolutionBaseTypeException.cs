/*
 * Error for a base type that cannot be resolved. Its message names both types, the assembly and
 * the profile, and is also written to the console when built.
 */
using System;
using Mono.Cecil;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public class StrippingResolutionBaseTypeException : StrippingResolutionException
    {
        static string FormatMessage(TypeReference baseType, TypeReference type, RuntimeProfile profile)
        {
            // The assembly is shown by simple name plus ".dll".
            var result = string.Format("ERROR: Failed to resolve base type {0} for type {1} in assembly {2}.dll when linking against the {3} profile",
                baseType, type, type.Module.Assembly.Name.Name, profile);
            Console.WriteLine(result);
            return result;
        }

        public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, RuntimeProfile profile)
            : base(FormatMessage(baseType, type, profile))
        {
        }
    }
}
