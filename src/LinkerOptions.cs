/*
 * Holds the command-line options as public static fields, which OptionsParser fills from the
 * arguments. InitAndSetup resets every field, parses the arguments and stops on help, empty input
 * or unknown arguments. It then throws on legacy switches or invalid combinations. Finally it
 * derives further settings, first the editor presets and then the profile-based folders. Other
 * code reads the fields directly once InitAndSetup has returned true.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.Options;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    /// <summary>
    /// Each public static field is an option value. A new field must also be reset in
    /// SetToDefaults, because static values otherwise carry over from an earlier InitAndSetup call.
    /// </summary>
    [ProgramOptions]
    public static class LinkerOptions
    {
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// Skip when not given; UseEditorOptions forces Link.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public static AssemblyAction CoreAction;

        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public static string[] CustomStep;

        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// UseEditorOptions overwrites any given value with "none".
        /// </summary>
        [HelpDetails("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Picks the Aggressive descriptor folder over Default. It is rejected for legacy
        /// (non-new-mono) profiles, and with UseEditorOptions it also requires Platform and turns
        /// on extra stripping options.
        /// </summary>
        [HelpDetails("Flag to indicate a more aggressive approach to stripping.")]
        public static bool Aggressive;

        [HideFromHelp]
        [OptionAlias("m")]
        public static string[] Parameter;

        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        [HelpDetails("Disables generation of a new unique guid for each linked module")]
        public static bool DisableRegenGuid;

        [HelpDetails("Disables keeping facade assemblies")]
        public static bool DisableKeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails("Print the version number")]
        [OptionAlias("v")]
        public static bool Version;
        /// <summary>
        /// G, B and T catch the old -g, -b and -t switches. Any non-empty value makes InitAndSetup
        /// throw with the name of the option that replaces it.
        /// </summary>
        [HideFromHelp]
        public static string G;
        [HideFromHelp]
        public static string B;
        [HideFromHelp]
        public static string T;
        [HelpDetails("Enables generation of a preservation report.")]
        public static bool EnableReport;

        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool ReducedTracing;

        [HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string DependenciesFile;

        [HideFromHelp]
        public static bool DumpDependencies;

        [HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool EnableSnapshot;

        [HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public static string SnapshotOut;

        /// <summary>
        /// The initializer runs only once per process; SetToDefaults resets this on every parse.
        /// Pauser reads it.
        /// </summary>
        [HelpDetails("AlreTro will pause until the AlreTro-DeleteToResume.txt file in the output directory is deleted.  This will happen at the beginning and end of the program")]
        public static bool EnablePause = false;

        [HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool UsedAttrsOnly = false;

        [HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool StripSecurity = false;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public static bool DisableStripResources = false;

        /// <summary>
        /// Turned on by UseEditorOptions.
        /// </summary>
        [HideFromHelp]
        public static bool SkipUnresolved = false;

        /// <summary>
        /// Built by Profile.GetRuntimeProfile through CustomOptionParser. Null means not given; the
        /// profile-based setup is then skipped, and IncludeProfileSearchDirs and
        /// IncludeProfileDescriptors are rejected.
        /// </summary>
        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile Dotnetprofile;

        /// <summary>
        /// Undefined means not given, which is rejected when UseEditorOptions is set.
        /// </summary>
        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime Dotnetruntime;

        /// <summary>
        /// Required with UseEditorOptions and Aggressive, unless Platform is an
        /// AndroidRuntimePlatform.
        /// </summary>
        [HelpDetails("The target architecture")]
        public static Architecture Architecture;

        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool IncludeProfileSearchDirs;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool IncludeProfileDescriptors;

        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public static bool NoDefaultSearchDirs = false;

        /// <summary>
        /// Requires Dotnetprofile and Dotnetruntime. It overwrites several options after
        /// validation, including IncludeProfileDescriptors, which then feeds the profile setup.
        /// </summary>
        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool UseEditorOptions;
        /// <summary>
        /// Null unless given. UseEditorOptions with Aggressive appends entries to it and does not
        /// replace user entries.
        /// </summary>
        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string> DisablePreserveFeature;

        /// <summary>
        /// Values match the field initializers and the defaults stated in the help text: CoreAction
        /// is Skip and Dotnetruntime is Undefined; everything else is null or false.
        /// </summary>
        static void SetToDefaults()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;
            Out = null;
            CoreAction = AssemblyAction.Skip;
            AdditionalAction = null;
            CustomStep = null;
            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludeXApi = null;
            I18n = null;
            Aggressive = false;
            Parameter = null;
            LinkSymbols = false;
            DisableRegenGuid = false;
            DisableKeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;
            EnableReport = false;
            ReducedTracing = false;
            DependenciesFile = null;
            DumpDependencies = false;
            EnableSnapshot = false;
            SnapshotOut = null;
            EnablePause = false;
            UsedAttrsOnly = false;
            StripSecurity = false;
            SkipUnresolved = false;
            DisableStripResources = false;
            Dotnetprofile = null;
            Dotnetruntime = DotnetRuntime.Undefined;
            Architecture = null;
            Platform = null;
            IncludeProfileSearchDirs = false;
            IncludeProfileDescriptors = false;
            UseEditorOptions = false;
            NoDefaultSearchDirs = false;
            DisablePreserveFeature = null;
            G = null;
            B = null;
            T = null;
        }

        /// <summary>
        /// Returns false when help was shown or arguments were unknown, and true once setup is
        /// complete. Invalid combinations throw ArgumentException or NotSupportedException instead
        /// of returning.
        /// </summary>
        public static bool InitAndSetup(string[] args)
        {
            SetToDefaults();
            // No arguments at all is treated the same as a help request.
            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly);
                return false;
            }
            // Prepare returns the arguments it could not map to a field. Any leftover is printed
            // and aborts setup.
            var unhandledArgs = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, CustomOptionParser).ToList();
            if (unhandledArgs.Count > 0)
            {
                System.Console.WriteLine("Unknown arguments : ");
                foreach (var unhandled in unhandledArgs)
                    System.Console.WriteLine("\t {0}", unhandled);
                return false;
            }
            // Validation runs on the values as given, before the presets below change them.
            BlockLegacyOptionsIfUsed();
            ValidateArguments();
            // This must run before the profile setup, because it sets IncludeProfileDescriptors,
            // which that step reads. With UseEditorOptions, validation has already ensured
            // Dotnetprofile is set, so the next step always runs.
            if (UseEditorOptions)
                SetupOtherArgumentsForUseEditorOptions();
            if (Dotnetprofile != null)
                SetupOtherArgumentsBasedOnProfile();
            return true;
        }


        /// <summary>
        /// Converts option text for the field types that need special construction. Architecture
        /// and RuntimePlatform are created by matching the text against each candidate's Name. Any
        /// other field type yields null.
        /// </summary>
        static object CustomOptionParser(System.Type fieldType, string value)
        {
            if (fieldType == typeof(RuntimeProfile))
            {
                return Profile.GetRuntimeProfile(value);
            }
            if (fieldType == typeof(NPath))
            {
                return value.ToNPath();
            }
            if (fieldType == typeof(Architecture))
            {
                return OptionsHelpers.CreateInstanceWithName<Architecture>(value, a => a.Name);
            }

            if (fieldType == typeof(RuntimePlatform))
            {
                return OptionsHelpers.CreateInstanceWithName<RuntimePlatform>(value, p => p.Name);
            }
            return null;
        }

        /// <summary>
        /// Maps a field name to its command-line spelling, so error messages show the switch the
        /// user types.
        /// </summary>
        public static string NameFor(string fieldName)
        {
            return OptionsParser.OptionNameFor(typeof(LinkerOptions), fieldName);
        }

        /// <summary>
        /// Example: FormatArgument("Out", "bin") gives the option name for Out, then "=bin".
        /// </summary>
        public static string FormatArgument(string fieldName, object value)
        {
            return string.Format("{0}={1}", NameFor(fieldName), value);
        }

        /// <summary>
        /// Runs after parsing, so a legacy value is caught only if it was actually supplied.
        /// </summary>
        static void BlockLegacyOptionsIfUsed()
        {
            if (!String.IsNullOrEmpty(G))
                throw new ArgumentException(string.Format("The -g <bool> argument has changed.  Please use {0} to disable to the guid regeneration step", NameFor("DisableRegenGuid")));
            if (!String.IsNullOrEmpty(B))
                throw new ArgumentException(string.Format("The -b <bool> argument has changed.  Please use {0} to enable symbol linking", NameFor("LinkSymbols")));
            if (!String.IsNullOrEmpty(T))
                throw new ArgumentException(string.Format("The -t <bool> argument has changed.  Please use {0} to disable keeping facade assemblies", NameFor("DisableKeepFacades")));
        }
        /// <summary>
        /// Check order decides which error is reported first. The editor-option requirements come
        /// first, then the profile rules.
        /// </summary>
        static void ValidateArguments()
        {
            if (UseEditorOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException(string.Format("The {0} is required when {1} is used", NameFor("Dotnetprofile"), NameFor("UseEditorOptions")));
                if (DotnetRuntime.Undefined == Dotnetruntime)
                    throw new ArgumentException(string.Format("The {0} is required when {1} is used", NameFor("Dotnetruntime"), NameFor("UseEditorOptions")));
                if (Aggressive)
                {
                    // When Platform is null the Android test is false, so with neither
                    // Architecture nor Platform given, the Architecture error is reported rather
                    // than the Platform one.
                    if (Architecture == null && !(Platform is AndroidRuntimePlatform))
                        throw new ArgumentException(string.Format("The {0} is required when {1} and {2} are used", NameFor("Architecture"), NameFor("UseEditorOptions"), NameFor("Aggressive")));
                    if (Platform == null)
                        throw new ArgumentException(string.Format("The {0} is required when {1} and {2} are used", NameFor("Platform"), NameFor("UseEditorOptions"), NameFor("Aggressive")));
                }
            }
            if (Dotnetprofile != null)
            {
                // Aggressive descriptors exist only for the new-mono profile path.
                if (!Dotnetprofile.IsProfileForNewMono && Aggressive)
                    throw new NotSupportedException(string.Format("The {0} option is not supported with the legacy mono profile `{1}`", NameFor("Aggressive"), Dotnetprofile));
            }
            else
            {
                // Both profile-only flags need a profile to supply directories.
                if (IncludeProfileSearchDirs)
                    throw new ArgumentException(string.Format("The {0} can only be used when the {1} option is used", NameFor("IncludeProfileSearchDirs"), NameFor("Dotnetprofile")));
                if (IncludeProfileDescriptors)
                    throw new ArgumentException(string.Format("The {0} can only be used when the {1} option is used", NameFor("IncludeProfileDescriptors"), NameFor("Dotnetprofile")));
            }
        }


        /// <summary>
        /// Appends to any user-given lists, so user folders keep precedence in list order. Example:
        /// with -f X and descriptors included, the list is X, then the folders from DirectoriesFor.
        /// </summary>
        static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null)
                    DescriptorDirectory = new List<NPath>();
                DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, Aggressive));
            }
            // IncludeLinkXml is left non-null whenever a profile is set.
            if (IncludeLinkXml == null)
                IncludeLinkXml = new List<NPath>();
            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null)
                    SearchDirectory = new List<NPath>();
                // Adds the profile's own assembly folders after any given with -d.
                SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
            }
        }

        /// <summary>
        /// These values overwrite whatever the user passed for the same options.
        /// </summary>
        static void SetupOtherArgumentsForUseEditorOptions()
        {
            I18n = "none";
            CoreAction = AssemblyAction.Link;
            IncludeProfileDescriptors = true;
            LinkSymbols = true;
            SkipUnresolved = true;
            // Platform is non-null here, because ValidateArguments requires it when
            // UseEditorOptions and Aggressive are both set.
            if (Aggressive)
            {
                DisableKeepFacades = true;
                UsedAttrsOnly = true;
                StripSecurity = true;
                if (DisablePreserveFeature == null)
                    DisablePreserveFeature = new List<string>();
                if (DotnetRuntime.Il2Cpp == Dotnetruntime)
                    DisablePreserveFeature.Add("remoting");
                // Example: Il2Cpp on a platform without COM support adds "remoting", "sre" and
                // "com". Mono with a UnityAotProfile on a COM platform adds only "sre".
                if (DotnetRuntime.Il2Cpp == Dotnetruntime || Dotnetprofile is UnityAotProfile)
                    DisablePreserveFeature.Add("sre");
                if (!Platform.SupportsCom)
                    DisablePreserveFeature.Add("com");
            }
        }
    }
}
