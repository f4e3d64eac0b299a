// Stand-in for the NiceIO library: a small path value with only the members the tool calls.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public NPath Parent => new NPath(Path.GetDirectoryName(Path.GetFullPath(_path)));
        public string FileName => Path.GetFileName(_path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);

        public NPath Combine(string name) => new NPath(Path.Combine(_path, name));
        public bool FileExists() => File.Exists(_path);
        public bool DirectoryExists() => Directory.Exists(_path);

        public void DeleteIfExists()
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }

        /// <summary>Creates the parent directory when it is missing.</summary>
        public void WriteAllText(string contents)
        {
            // This stub returns nothing and accepts relative paths, whereas NiceIO's own
            // WriteAllText rejects relative paths and returns the path.
            Directory.CreateDirectory(Parent);
            File.WriteAllText(_path, contents);
        }

        public override string ToString() => _path;
        public static implicit operator string(NPath path) => path?._path;
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
    }
}
