/*
 * Serializable error severities; Derived is -1, which lies outside the 0 to 3 range of NotSet
 * through High.
 */
using System.Diagnostics.CodeAnalysis;
namespace ZaltaVex.Licensing.v3{
	[System.Serializable]
	[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
	internal enum ErrorSeverity{ 
    NotSet, 
    Low, 
    Normal, 
    High, 
    Derived = -1
	}
}
