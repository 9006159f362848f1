/*
 * Pairs a stream's content with the file name it should carry.
 */
using System.IO;

namespace Prirador.SharePoint.FileCopyMove
{
	internal struct NamedStream
	{
		public Stream Content;
		public string FileName;

		public NamedStream(Stream content, string fileName)
		{
			Content = content;
			FileName = fileName;
		}
	}
}
