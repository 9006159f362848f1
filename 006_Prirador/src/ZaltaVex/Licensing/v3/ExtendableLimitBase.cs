/*
 * Internal licensing contracts and enums. CodeAlgorithm lists the code schemes an extension can
 * use. IExtendableLimit describes a purchase and server limit that can be extended online or by
 * entering a code, and it tracks how many extensions are used and left. IChange pairs a Changed
 * event with a switch to read-only, and ErrorSeverity grades errors.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3 {
	internal enum CodeAlgorithm {
		/// <summary>
		/// Zero, the default for an unassigned field, means no scheme was chosen.
		/// </summary>
		NotSet = 0,
		Custom1,
		Custom2,
		Custom3,
		Custom4,
        SerialNumber,
        ActivationCode,
        Simple,
        Basic,
        Advanced
	}

	internal interface IExtendableLimit : IPurchaseLimit, IServerLimit {
		bool IsExtendable { get; }
		
		SecureLicense License {
			get;
		}
		
		bool CanExtendOnline { get; set; }

		bool CanExtendByCode { get; set; }

		string ExtensionServiceAddress { get; set; }

		CodeAlgorithm ExtensionCodeAlgorithm { get; set; }


        bool AllowMultipleExtensions { get; set; }

        bool ExtendByDefault { get; set; }

        int ExtensionAmount { get; set; }

		int MaxExtensions { get; set; }

		int ExtensionCount { get; }

		int RemainingExtensions { get; }

        bool ApplyExtensionCode(SecureLicenseContext context, string code, int amount) ;
        bool ValidateExtensionCode(SecureLicenseContext context, string code);
        ValidationResult ExtendOnline(SecureLicenseContext context, bool reportError) ;
        LimitPanel CreateExtensionPanel(SecureLicenseContext context, bool readOnly, System.EventHandler changedHandler);
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		void UpdateValues(LicenseValuesDictionary values, int extensionCount);
		string GetExtensionSerial(SecureLicenseContext context);
        
        /// <summary>
        /// Reports the used, remaining and maximum extension counts in one call through out
        /// parameters.
        /// </summary>
        void GetExtensionState(SecureLicenseContext context, out int extended, out int remaining, out int maximum);
        int GetExtensionHash();
    }

	internal interface IChange {
		event ChangeEventHandler Changed;
		
		void MakeReadOnly();
	}

    [Serializable]
    internal enum ErrorSeverity { 
        NotSet = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        /// <summary>
        /// This value is negative, which keeps it apart from the ordered levels Low through High.
        /// </summary>
        Derived = -1,
    }
}
