/*
 * Keeps one process-wide RSA key pair in static state, so strings can be encrypted to bytes and
 * decrypted back through extension methods. Initialize either imports an XML key or generates a
 * new 2048-bit pair. Encrypt and Decrypt call Initialize themselves if it has not run. A lazily
 * generated key is random, so its output can only be decrypted in the same process unless
 * Serialize exports the key for a later Initialize.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace TrackMasters.Shared.Encryption
{
	public static class Encrypter
	{
        static bool isReadOnly;
        static RSAParameters privateKey;

        public static bool isInitialized { get; private set; }
		public static RSAParameters publicKey { get; private set; }

        static RSACryptoServiceProvider csp;

        public static void Initialize( string keyToImport = null, bool isDecryptOnly = true )
		{
            if ( keyToImport != null )
            {
                // While isReadOnly is true, Decrypt throws before it touches the key.
                isReadOnly = isDecryptOnly;
                csp = new RSACryptoServiceProvider();
                csp.FromXmlString( keyToImport );

            }
            else
            {
                csp = new RSACryptoServiceProvider( 2048 );
                
                isReadOnly = false;
                privateKey = csp.ExportParameters(true);
            }
            publicKey = csp.ExportParameters(false);

			isInitialized = true;
		}

		public static byte[] Encrypt(this string str)
		{
			if (!isInitialized)
				Initialize();

			// Strings become UTF-16 bytes, two per char. With PKCS#1 v1.5 padding, a 2048-bit key
			// accepts at most 245 bytes, which is about 122 chars.
			byte[] data = Encoding.Unicode.GetBytes(str);

            return csp.Encrypt(data, false);
        }

		public static string Decrypt(this byte[] obj)
		{
			if (isReadOnly)
				throw new ConfigurationMismatchException( "Cannot decrypt with a READ ONLY encrypter" );

			if (!isInitialized)
				Initialize();

            byte[] data;

            try
            {
                data = csp.Decrypt( obj, false );
            }
            catch( CryptographicException e )
            {
                throw new WrongKeyException( e.ToString() );
            }

            return Encoding.Unicode.GetString( data );
        }

        public static string Serialize( bool includePrivateParameters = true )
        {
            return csp.ToXmlString( includePrivateParameters );
        }

        public class WrongKeyException: Exception
        {
            public WrongKeyException( string msg ) : base( msg ) { }
        }

        public class ConfigurationMismatchException: Exception
        {
            public ConfigurationMismatchException( string msg ) : base( msg ) { }
        }
    }
}
