using System.Reflection;

[assembly: AssemblyVersion(ProductVersion.VER_MAJOR + "." + ProductVersion.VER_MINOR + "." + ProductVersion.VER_RELEASE + "." + ProductVersion.VER_BUILD)]
