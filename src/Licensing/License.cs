/*
 * Plain data holder pairing an activation code with a product id; the parameterless constructor
 * leaves both null.
 */
namespace CefSharpScraper.Licensing
{
    public class License
    {
        public License() 
        {

        }

        public License(string activationCode, string productId)
        {
            ActivationCode = activationCode;
            ProductId = productId;
        }

        public string ActivationCode;
        public string ProductId;

    }
}
