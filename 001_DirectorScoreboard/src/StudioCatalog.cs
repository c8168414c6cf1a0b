/// <summary>
/// Describes the two products, each built once from fixed strings plus delegates into
/// SuiteBroadcast or SuiteMonitor, so other code can preflight, install, prepare, add shortcuts for
/// and remove either one through the same StudioProduct shape. The installation root is given as a
/// delegate and is read only when that delegate is invoked.
/// </summary>
static class StudioCatalog
{
    internal static readonly StudioProduct Broadcast=new StudioProduct(
        @"broadcast","BoardSide Broadcast","1.19.4","BoardSide Broadcast.exe",
        @"RensariaDesignsDirectorScoreboard",@"Local\RensariaDesignsDirectorScoreboard",
        delegate{return SuiteBroadcast.InstallationRoot;},SuiteBroadcast.PreflightPayload,SuiteBroadcast.InstallComponent,SuiteBroadcast.PrepareComponent,SuiteBroadcast.CreateComponentShortcuts,SuiteBroadcast.RemoveComponent);

    internal static readonly StudioProduct Monitor=new StudioProduct(
        @"monitor","BoardSide Tablet Monitor","1.2.4","BoardSide Tablet Monitor.exe",
        @"LanveNix",@"Local\LanveNix",
        delegate{return SuiteMonitor.InstallationRoot;},SuiteMonitor.PreflightPayload,SuiteMonitor.InstallComponent,SuiteMonitor.PrepareComponent,SuiteMonitor.CreateComponentShortcuts,SuiteMonitor.RemoveComponent);
}
