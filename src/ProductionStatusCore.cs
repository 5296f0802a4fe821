/*
 * Names the coarse reasons a building can stall and the two things a click on a listed building
 * can do; the diagnosis code reports one BlockerKind per building, and None means nothing is
 * wrong.
 */
namespace ProductionBottlenecks;

/// <summary>Coarse reason a producing building is not completing cycles.</summary>
internal enum BlockerKind
{
    None,
    MissingResource,
    NoWorker,
    OutputFull,
    EmptyQueue,
    Weather,
    /// <summary>The game shows the building's work as stalled, but not for one of the reasons above.</summary>
    Other
}

/// <summary>What clicking a listed building does.</summary>
internal enum BlockedBuildingAction
{
    /// <summary>Move the camera to the building and leave the panel open.</summary>
    FocusMap,
    /// <summary>Move the camera to the building and open its inspection panel.</summary>
    OpenInspection
}
