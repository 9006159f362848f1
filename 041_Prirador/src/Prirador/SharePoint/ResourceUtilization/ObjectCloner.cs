/*
 * Deep-copies an object by writing it through BinaryFormatter into a memory stream and reading it
 * back, so every object in the graph must be serialisable.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Prirador.SharePoint.ResourceUtilization {
    static class ObjectCloner {
        public static T Clone<T>( T source ) {
            // The check uses the declared type T, not the runtime type, and runs before the null
            // test, so a null of a non-serialisable type still throws.
            if( !typeof( T ).IsSerializable ) {
                throw new ArgumentException( "The type must be serializable.", "source" );
            }

            // Don't serialize a null object, simply return the default for that object
            if( Object.ReferenceEquals( source, null ) ) {
                return default( T );
            }


            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            try {
                formatter.Serialize( stream, source );
                stream.Seek( 0, SeekOrigin.Begin );
                var obj = (T)formatter.Deserialize( stream );
                return obj;
            } finally {
                if( stream != null ) {
                    stream.Dispose();
                }
            }
        }
    }
}
