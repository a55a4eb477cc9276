/// <summary>
/// Version parts held as string constants: major, minor, release and build.
/// </summary>
static class ProductVersion
{
  public const string VER_MAJOR = "15";
  public const string VER_MINOR = "10";
  public const string VER_RELEASE = "445";
  public const string VER_BUILD = "7";
}
