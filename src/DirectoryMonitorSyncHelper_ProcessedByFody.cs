/// <summary>
/// Records, as two compile-time string constants, the versions of the Fody weaver and its Costura
/// add-in that processed this build.
/// </summary>
class DirectoryMonitorSyncHelper_ProcessedByFody
{
    internal const string FodyVersion = "6.6.4.0";
    internal const string Costura = "5.7.0";
}
