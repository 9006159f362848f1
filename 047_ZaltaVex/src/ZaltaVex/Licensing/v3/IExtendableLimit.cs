/*
 * Contract for a limit that is also a purchase limit and a server limit. It carries enabled,
 * locked, counted and shared switches, a limit key, an algorithm, a threshold, a quota, and used
 * and remaining counts. Its methods apply or revoke a code, validate, attach a handler and read
 * counts. The members take a ValidationContext.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	internal interface IExtendableLimit : IPurchaseLimit, IServerLimit
	{
		bool IsExpired { get; }

		SecureLicense License { get; }

		bool IsEnabled { get; set; }

		bool IsLocked { get; set; }

		string LimitKey { get; set; }

		CodeAlgorithm Algorithm { get; set; }

		bool IsCounted { get; set; }

		bool IsShared { get; set; }

		int Threshold { get; set; }

		int Quota { get; set; }

		int UsedCount { get; }

		int RemainingCount { get; }

		bool Apply(ValidationContext context, string code, int count);

		bool Revoke(ValidationContext context, string code);

		ValidationResult Validate(ValidationContext context, bool reportErrors);

		ರ Attach(ValidationContext context, bool persist, EventHandler handler);

		/// <summary>
		/// EditorBrowsable Advanced hides this member from ordinary editor completion lists.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		void LoadValues(LicenseValuesDictionary values, int index);

		string GetLimitName(ValidationContext context);

		void GetCounts(ValidationContext context, out int maxActivations, out int maxActivationsPerServer, out int maxServerFarms);

		int GetUsageCount();
	}
}
