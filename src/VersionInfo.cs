/// <summary>
/// Holds the product file version as a compile-time string constant.
/// </summary>
internal struct VersionInfo
{
    public const string FileVersion = "20180.1031.200";
}
