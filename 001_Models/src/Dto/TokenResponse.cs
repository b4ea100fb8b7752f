namespace Models.Dto
{
    /// <summary>
    /// An OAuth2 token endpoint's answer (client-credentials grant), read by its JSON names.
    /// </summary>
    public class TokenResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
    }
}
