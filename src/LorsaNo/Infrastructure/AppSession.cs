/*
 * Holds one shared, process-wide session whose SignIn stays null until assigned.
 */
using LorsaNo.Models.Api;

namespace LorsaNo
{
    public sealed class AppSession
    {
        public static AppSession Current { get; } = new AppSession();
        private AppSession() { }

        public SignInResponse? SignIn { get; set; }
    }
}
