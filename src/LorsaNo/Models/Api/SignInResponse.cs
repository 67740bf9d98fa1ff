/*
 * Result of signing in, giving the user's identity, role and company, with LastName the only value
 * allowed to be null.
 */
namespace LorsaNo.Models.Api
{
    public sealed class SignInResponse
    {
        public int UserID { get; set; }
        public string FirstName { get; set; } = string.Empty;
        public string? LastName { get; set; }

        public string RoleType { get; set; } = string.Empty;
        public int RoleID { get; set; }

        public string CompanyName { get; set; } = string.Empty;
        public int CompanyID { get; set; }
    }
}
