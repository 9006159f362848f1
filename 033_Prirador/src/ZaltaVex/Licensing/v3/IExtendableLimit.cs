/*
 * A license limit that can be extended, combining the purchase URL and the server list with
 * retries from its two base interfaces. Its members cover checking, building and applying
 * extension codes under a mask and algorithm, validating against a context, and starting an
 * extension that reports through an EventHandler when done. ApplyExtension is marked as an
 * advanced member for editors.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
    internal interface IExtendableLimit : IPurchaseLimit, IServerLimit
    {
        bool CanExtendByCode { get; }
        SecureLicense License { get; }
        bool CanExtend { get; set; }
        bool UseExtensionForm { get; set; }
        string CodeMask { get; set; }
        CodeAlgorithm CodeAlgorithm { get; set; }
        bool IsSubscription { get; set; }
        bool AutoExtend { get; set; }
        int ExtensionAmount { get; set; }
        int ExtendableValue { get; set; }
        int MaxExtendableValue { get; }
        int MinExtendableValue { get; }
        bool ExtendByCode( ValidationContext context, string code, int amount );
        bool IsCodeValid( ValidationContext context, string code );
        ValidationResult Validate( ValidationContext context, bool reportError );
        ᝠᝳ BeginExtend( ValidationContext context, bool silent, EventHandler completed );
        [EditorBrowsable( EditorBrowsableState.Advanced )]
        void ApplyExtension( LicenseValuesDictionary values, int amount );
        string BuildCode( ValidationContext context );
        /// <summary>
        /// Returns the current value and its bounds through three out parameters instead of a
        /// return value.
        /// </summary>
        void GetLimits( ValidationContext context, out int current, out int minimum, out int maximum );
        int GetRemainingCount();
    }
}
