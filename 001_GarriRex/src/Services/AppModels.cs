/*
 * Declares two enumerations for choosing sort direction and comparison strategy.
 */
namespace GarriRex.Services
{
    public enum SortDirection { Ascending, Descending }
    public enum SortStrategy { Alpha, Numeric, Date }
}
