/*
 * Turns certificate text into the detailed readable summary given by X509Certificate2, or returns
 * a fixed message when the text cannot be parsed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PelleRio
{
    class CA_Cert
    {
        public static String ToString(String ca_cert)
        {
            var ret = "";
            try
            {
                // Non-ASCII characters become '?' bytes, so only plain ASCII text can parse.
                byte[] certBytes = Encoding.ASCII.GetBytes(ca_cert);
                var cert2 = new X509Certificate2(certBytes);

                ret = cert2.ToString(true);
            }
            catch (Exception)
            {
                // Any exception lands here, whatever its cause.
                ret = "File must be a .crt file.";
            }

            return ret;
        }       
    }
}
