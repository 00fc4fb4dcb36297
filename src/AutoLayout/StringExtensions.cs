namespace AutoLayout;

/// <summary>
/// Extensions to the string class.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Determines whether the string equals any of the given values.
    /// </summary>
    /// <param name="self">var string self.</param>
    /// <param name="values">string array of values to compare to.</param>
    /// <returns>bool.</returns>
    public static bool IsAny(this string self, params string[] values) => System.Linq.Enumerable.Any(values, ok => ok == self);
}
