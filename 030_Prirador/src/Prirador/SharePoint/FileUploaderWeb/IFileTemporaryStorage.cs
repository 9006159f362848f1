/*
 * Contract for temporary upload storage in which chunks are saved and tested for being final, and
 * the file is then read and cleared by its Guid.
 */
using System;
using Microsoft.SharePoint;
using System.IO;

namespace Prirador.SharePoint.FileUploaderWeb
{
	interface IFileTemporaryStorage
	{
		void SaveChunk( UploadChunk chunk );
		bool IsFinalChunk( UploadChunk chunk );
		Stream OpenRead( Guid uid );
		void Clear( Guid uid );
	}
}
