// Stands in for Java.Lang (Object, Class, Runtime) and Java.IO.File of Xamarin.Android's Java bindings.
using System;

namespace Java.Lang
{
    public class Object
    {
    }

    public sealed class Class : Object
    {
        Class(string name) { Name = name; }
        public string Name { get; }
        public static Class FromType(Type type) => new Class(type.FullName);
        public override string ToString() => "class " + Name;
    }

    /// <summary>The runtime's memory figures come from this process's managed heap.</summary>
    public sealed class Runtime : Object
    {
        static readonly Runtime runtime = new Runtime();
        public static Runtime GetRuntime() => runtime;
        public long TotalMemory() => Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GC.GetTotalMemory(false));
        public long FreeMemory() => Math.Max(0, TotalMemory() - GC.GetTotalMemory(false));
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public override string ToString() => Path;
    }
}
