/*
 * Form outcomes; DontReshowPanel is 0x80000, far above the small result codes.
 */
namespace ZaltaVex.Licensing.v3
{
	using System.Security.Permissions;
	using System.Web;
	using System.Web.Services.Protocols;

    internal enum FormResult
	{
		Closed = 6,
		DontReshowPanel = 0x80000,
		Failure = 2,
		Incomplete = 3,
		NotShown = 4,
		Retry = 5,
		Success = 1,
		Unknown = 0
	}
}
