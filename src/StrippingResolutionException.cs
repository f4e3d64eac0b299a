/*
 * Error for a type that cannot be resolved against a profile. The message is printed to the
 * console as well as stored in the exception.
 */
using System;
using Mono.Cecil;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public class StrippingResolutionException : System.Exception
    {
        private static string FormatMessage(TypeReference type, RuntimeProfile profile)
        {
            // The assembly is shown by its full name, including version.
            var result = string.Format("ERROR: Failed to resolve type {0} in assembly {1} when linking against the `{2}` profile",
                                        type, type.Module.Assembly.FullName, profile);
            Console.WriteLine(result);
            return result;
        }

        public StrippingResolutionException(TypeReference type, RuntimeProfile profile)
            : this(FormatMessage(type, profile))
        {
        }

        /// <summary>
        /// Lets subclasses pass a ready-made message, as the base-type variant does.
        /// </summary>
        protected StrippingResolutionException(string message)
            : base(message)
        {
        }
    }
}
