/*
 * Sign-in credentials whose JSON names are fixed to "emailID" and "password", whatever the
 * serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace LorsaNo.Models.Api
{
    public sealed class SignInRequest
    {
        [JsonPropertyName("emailID")]
        public string EmailID { get; set; } = string.Empty;

        [JsonPropertyName("password")]
        public string Password { get; set; } = string.Empty;
    }
}
