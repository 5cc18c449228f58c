using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Web;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace AccountancyBookingLibrary.Tests
{
    /// <summary>
    /// Runs once, before any test. The tests run under the Dutch culture, the one the library
    /// writes its amounts for. Mono takes an AppDomain other than the default one for an ASP.NET
    /// application: the first use of System.Web there (an HttpRequest, as the sign-in tests need)
    /// hands the configuration to the web configuration, which drops the test project's
    /// App.config settings that point the web services at the stand-ins. So System.Web is started
    /// here once and the application configuration put back.
    /// </summary>
    internal static class TestSetup
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("nl-NL");
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("nl-NL");

            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object applicationConfiguration = configSystem?.GetValue(null);
            new HttpRequest("", "http://localhost/", "");
            if (configSystem != null)
                configSystem.SetValue(null, applicationConfiguration);
        }
    }
}
