// Stand-in for the native-library loader of the maker's media engine (Nornevia), which loads the
// engine's libraries from the "mio" folder. The stand-in has no native libraries; it keeps the path.
namespace Nornevia;

public static class NativeLibraryLoader
{
    public static string? Path { get; private set; }

    public static void ConfigurePath(string path) => Path = path;
}
