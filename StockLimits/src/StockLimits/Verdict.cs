namespace StockLimits
{
    /// <summary>
    /// What the limits say about one recipe of a workplace; the answer of Gate.Check.
    /// </summary>
    internal enum Verdict
    {
        /// <summary>Nothing holds the recipe back.</summary>
        Run,

        /// <summary>A limited output reached its limit and is set to pause, or cannot be trimmed.</summary>
        Pause,

        /// <summary>Every output is limited, at its limit and set to destroy: the recipe may run, and what
        /// it makes over the limits is destroyed.</summary>
        Surplus
    }
}
