using System.Security.Cryptography;
#if WPF
#else
	using System.Windows.Forms;
#endif

namespace ZaltaVex.Licensing.v3 {
	public enum DeactivationPhase {
		CheckPermission,
		Commit,
	};
}
