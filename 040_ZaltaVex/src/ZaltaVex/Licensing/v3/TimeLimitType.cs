/*
 * How a time limit is measured: at a time, cumulatively, from first use, or up to a specific date.
 */
namespace ZaltaVex.Licensing.v3 {
	public enum TimeLimitType{ 
    AtATime, 
    Cumulative, 
    FromFirstUse, 
    SpecificDate, 
	}
}
