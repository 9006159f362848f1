/*
 * Declares seven static string-to-int dictionaries. None is created here, so each one stays null
 * until other code assigns it.
 */
using System.Collections.Generic;

internal class StringIndexTables
{
	internal static Dictionary<string, int> keywordIndexA;

	internal static Dictionary<string, int> keywordIndexB;

	internal static Dictionary<string, int> keywordIndexC;

	internal static Dictionary<string, int> keywordIndexD;

	internal static Dictionary<string, int> keywordIndexE;

	internal static Dictionary<string, int> keywordIndexF;

	internal static Dictionary<string, int> keywordIndexG;
}
