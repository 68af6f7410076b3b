/*
 * Holds the sign-in service's project address and publishable key as read-only settings.
 */
namespace CyteVan;

internal static class LoginConfig
{
    internal static readonly string ProjectUrl = Environment.GetEnvironmentVariable("CYTEVAN_LOGIN_URL") ?? "https://YOUR_PROJECT_REF.supabase.co";
    internal static readonly string PublishableKey = Environment.GetEnvironmentVariable("CYTEVAN_LOGIN_KEY") ?? "YOUR_SUPABASE_PUBLISHABLE_KEY";
}
