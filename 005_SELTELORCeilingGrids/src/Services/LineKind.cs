/*
 * The three kinds of grid line: main, cross and edge.
 */
namespace SELTELOR.CeilingGrids.Services
{
    public enum LineKind
    {
        Main,
        Cross,
        Edge
    }
}
