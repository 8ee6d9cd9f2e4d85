/*
 * Holds fixed application constants (display name, site and update manifest addresses, and an RSA
 * public key) and builds a short version string from the version of the assembly containing this
 * class, recomputed on every read.
 */
using System;
using System.Reflection;

namespace MhxyToolbox
{
    static class AppInfo
    {
        public const string Name = "梦幻多开工具箱";
        public const string Site = "https://toolbox.example";
        public const string UpdateManifest = "https://toolbox.example/update/latest.json";
        /// <summary>
        /// Stored in the .NET XML RSAKeyValue form with Base64 Modulus and Exponent elements, the
        /// format accepted by RSA.FromXmlString; it contains only public components.
        /// </summary>
        public const string UpdatePublicKey = "<RSAKeyValue><Modulus>6Jwec/5f50UQwO+CivrECfCENPWHzVcIXXNNLUdd3lMtvifE1SndsV90wX3fR+dLPDMNAFiA+sNtKqa333wvcRUdJ2KizJ2dye5utIP18rtDa3XKGawN6NDydpB0z7GYsn3mq7vwGIhRFOHoScjLG70N7Cv6A7khulUHSt/FMEqyUsoqgaYQ8IAJQBxM44S/hkRQNlteYB8/u0sZSCdjn7fxTI5H+eo5mTWuHGxLz2yymC3r0h61EBcAIFl4aaYYoCewV9z+vfBkKH0zdDMkKQ6G95Q1Oa7cdXnUd+2ccNl1oIhe4jrgwDxbOvOIsoJQ1aNOHBR1pMT774fJ9TqtZQmKk/N5mBMSTeIEVzxjbp83xAPYaX97FlciXfHrfvceKQ4nmt70Vf8sgb2yI2N+wgj+VUqZBRw7IBXUyKDBCTkGVmZewrOwqvMQqdCA0X5+XDNeo8G9sVwrubYbd1eDaSbLt+nbnFImDWYcU5ULYwjhbdH4zPGrbjmTPksSCz4h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static string Version
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return "" + v.Major + "." + v.Minor + "." + v.Build;               
            }
        }
    }
}
