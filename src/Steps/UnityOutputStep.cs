/*
 * Extends the linker's output step so that Windows Runtime metadata modules carry their companion
 * .dll into the output directory and lose it again on deletion. Writing and copying both run the
 * base action first and then CopyDllFileIfNeeded. GetAssemblyFileName chooses the output
 * extension. For example, a Dll-kind module named Foo with Windows metadata maps to
 * directory/Foo.winmd, and its companion is directory/Foo.dll.
 */
using Mono.Cecil;
using System.IO;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnityOutputStep : OutputStep
    {
        protected override void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            base.WriteAssembly(assembly, directory, writerParameters);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            base.CopyAssembly(assembly, directory);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            base.DeleteAssembly(assembly, directory);
            var dllOutputFilepath = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");
            // The metadata check limits deletion to Windows metadata modules. For an Ecma335 Dll
            // module, the .dll path is the assembly's own output file.
            if (File.Exists(dllOutputFilepath) && assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata)
                File.Delete(dllOutputFilepath);
        }

        void CopyDllFileIfNeeded(AssemblyDefinition assembly, string directory)
        {
            // Ecma335 modules have no separate companion, so nothing is copied for them.
            if (assembly.MainModule.MetadataKind != MetadataKind.WindowsMetadata)
                return;

            // The companion is looked for next to the module's source file, with only the
            // extension swapped.
            var originalDllFilepath = Path.ChangeExtension(GetOriginalAssemblyFileInfo(assembly).FullName, ".dll");
            if (!File.Exists(originalDllFilepath))
                return;
            
            var dllOutputFilepath = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");

            // Skips the copy when the source and destination resolve to the same full path, which
            // avoids copying a file onto itself.
            if (Path.GetFullPath(originalDllFilepath) == Path.GetFullPath(dllOutputFilepath))
                return;

            // The overwrite flag lets any file already at the destination be replaced.
            File.Copy(originalDllFilepath, dllOutputFilepath, true);
        }

        static FileInfo GetOriginalAssemblyFileInfo(AssemblyDefinition assembly)
        {
            return new FileInfo(assembly.MainModule.FileName);
        }

        protected override string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            var extension = ".exe";

            // A module that is not Dll-kind always gets .exe. A Dll-kind module gets .dll only
            // when its metadata is Ecma335, and .winmd otherwise.
            if (assembly.MainModule.Kind == ModuleKind.Dll)
            {
                extension = assembly.MainModule.MetadataKind == MetadataKind.Ecma335
                    ? ".dll"
                    : ".winmd";
            }

            var outputFileName = assembly.Name.Name + extension;

            return Path.Combine(directory, outputFileName);
        }
    }
}
