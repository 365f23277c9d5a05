/*
 * Tallies created, updated, skipped and unchanged outcomes as four settable integer counters.
 */
namespace InteriorElevationGenerator;

internal sealed class PenetrationDimensionResult
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Unchanged { get; set; }
}
