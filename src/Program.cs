/*
 * Runs a UnityDriver on the arguments; its result becomes the exit code.
 */
using Mono.Linker;
using NiceIO;
using Unity;
using Unity.IL2CPP;

namespace AlreTro
{
    public class Program
    {

        public static int Main(string[] args)
        {
            return new UnityDriver(args).RunDriver();
        }
    }
}
