// The version the About page looks up in Resources/ReleaseNotes.xml when this assembly is the main module.
[assembly: System.Reflection.AssemblyFileVersion("5.0.0")]
