/*
 * Carries an access token and a map of claim names to claim values.
 */
namespace Evritro.Mps.PrintScoutSrApi
{
    public class UserUpdateRequest
    {
        public string AccessToken { get; set; }
        public System.Collections.Generic.Dictionary<string,string> Claims { get; set; }
    }
}
