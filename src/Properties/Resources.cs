namespace CefSharpScraper.Properties
{
    /// <summary>
    /// The program's resources.
    /// </summary>
    internal static class Resources
    {
        // The keys that project signatures are checked against. The maker's public keys cannot be
        // had; these belong to key pairs whose private keys were thrown away, so no signature
        // made elsewhere verifies and opening such a project asks the user first.
        internal const string PublicKey3 = "<RSAKeyValue><Modulus>uPFgwXLKSxr0M6Es5LUL1ySxcxZnrPYBgtkrFFk5oOrl3q2gZuNYdjyEaUlLHMbAid2vPVgITZe7nHU02tAA9FmHPWWhuCKc3ObwsfC5anCYL1RHPzj11JwiDse3Ck6AA+OBymsupn+cLQbglFjudbN5hoHlNJ1jv+aBsmQ+OfLAZ+FslYLzshJd82/BWguB9XX3Kxev52i/2HfdixAfa87OIj2AAvCP4ydr1Offe5tXGwbwufjJU5/uUNsACVvVAPiolCbVTzMLuitss/CO80JNI7FSbtGG5RGivXpzmur5ZkrZLXsQz6rnAkrkgXqqiVg/rMCMbv1d3QVnkxdv7Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal const string PublicKey4 = "<RSAKeyValue><Modulus>zYLZRZeXH591ttT3Hp/sR/xF61eaxNamt5T7L8TKJ9F3Lj4oyemaCS+pT/AFex9/unfpqjAGHPzIP54yBei2ZxAvNF0UIPaPkpm1vKmbp/U59vteyWjbuAXO16PyOm/yOwNtJ77XNcsazuGID58nsSOcc1mQfIAdcpUoQPnq+Y4wWqS3WG634jIQ2AL5RaoiddUARatauXNwECxKkv+KDBdOLl5+1ROP1BlDFVHIP/pic2THjfWKOxpFtcGIZnSnen7PbppGO1YZXMzDHqCvZ8+XiCN3nprdrvAp5sMsDQlgIjs92INaj/nNTWHe+9bHLh2VD3mdwgwnk71x9lNGVQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
