/*
 * Validation callback taking a license context, an interactive flag and an argument array, and
 * returning a ValidationResult.
 */
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3;

internal delegate ValidationResult ValidationHandler(LicenseContext LicenseContext, bool interactive, object[] Parameters);
