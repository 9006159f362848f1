/*
 * Whether a use limit counts uses at a time or cumulatively.
 */
namespace ZaltaVex.Licensing.v3 { 
  internal enum UseLimitType{ 
    AtATime, 
    Cumulative, 
  }
}
