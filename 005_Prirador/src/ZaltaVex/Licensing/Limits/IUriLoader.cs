/*
 * Contract for loaders that test whether a Uri can be opened and open it as a Stream.
 */
namespace ZaltaVex.Licensing.Limits
{
	internal interface IUriLoader
	{
		bool Navigate
		{
			get; 
		}
		
		string DisplayName
		{
			get; 
		}
		
		bool CanOpen(System.Uri uri);
		
		System.IO.Stream OpenStream(System.Uri uri);
	}
}
