using System;
using System.IO;
using System.Net;
using System.Web.Security;
using FensaFen.Core;
using FensaFen.Core.Composition;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  [Collection("Server")]
  public class WebTests {

    [Fact]
    public void WithSilverlightClientsThePolicyServiceAnswersPolicyXml() {
      var settings = FensaFenConfig.Instance.ObjectServer.ServerSettings;
      var policyFile = Path.Combine(Directory.GetCurrentDirectory(), "policy.xml");
      File.WriteAllText(policyFile, "<access-policy><cross-domain-access /></access-policy>");
      // The policy file is written and the setting changed while the server is stopped, because
      // the server reads them when it starts.
      EntityServiceController.Stop();
      // OR keeps the client types that were already supported.
      settings.SupportedClientApplicationType |= ClientApplicationType.Silverlight;
      try {
        EntityServiceController.Start(false);
        using (var client = new WebClient()) {
          Assert.Contains("cross-domain-access", client.DownloadString("http://127.0.0.1:9019/clientaccesspolicy.xml"));
        }
      } finally {
        // Restores the setting and restarts the server, so later tests see the usual server.
        EntityServiceController.Stop();
        // AND NOT clears only the Silverlight flag.
        settings.SupportedClientApplicationType &= ~ClientApplicationType.Silverlight;
        File.Delete(policyFile);
        EntityServiceController.Start(false);
      }
    }

    [Fact]
    public void WithAspNetSecurityServicesLoginGoesThroughMembership() {
      var settings = FensaFenConfig.Instance.ObjectServer.ServerSettings;
      // The setting is read when an EntityServer is built, so it must be set before the server is
      // created below.
      settings.UseAspNetSecurityServices = true;
      // No ASP.NET host runs here: Mono's Membership reads no web configuration, and its first use puts the
      // web configuration in place of the application's. So its provider is set as App.config names it, and
      // the application's configuration is put back.
      const System.Reflection.BindingFlags staticField = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
      var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", staticField);
      // The configuration is captured before Membership is first touched, since that first use
      // replaces it.
      var appConfig = configSystem.GetValue(null);
      typeof(Membership).GetField("provider", staticField).SetValue(null, new TestMembershipProvider());
      // The application's configuration is put back after Membership has replaced it.
      configSystem.SetValue(null, appConfig);
      try {
        // A server built now takes the ASP.NET login manager (forms authentication, App.config).
        var server = new EntityServer("asp", CompositionContext.Fake.Name);
        var bundle = server.Login(new LoginCredential("ann", "secret", null));
        Assert.Equal("ann", bundle.Principal.Identity.Name);
        // The ASP.NET login manager gives a forms identity.
        Assert.Equal("Forms", bundle.Principal.Identity.AuthenticationType);
        Assert.Throws<LoginException>(() => server.Login(new LoginCredential("ann", "wrong", null)));
      } finally {
        settings.UseAspNetSecurityServices = false;
      }
    }
  }

  /// <summary>The membership the ASP.NET login manager asks: one user, ann/secret.</summary>
  public class TestMembershipProvider : MembershipProvider {
    /// <summary>
    /// ValidateUser is the one member the login needs; all the other operations throw
    /// NotSupportedException.
    /// </summary>
    public override bool ValidateUser(string username, string password) { return username == "ann" && password == "secret"; }

    public override string ApplicationName { get; set; }
    public override bool EnablePasswordReset { get { return false; } }
    public override bool EnablePasswordRetrieval { get { return false; } }
    /// <summary>
    /// ValidateUser never reads these setting values.
    /// </summary>
    public override int MaxInvalidPasswordAttempts { get { return 5; } }
    public override int MinRequiredNonAlphanumericCharacters { get { return 0; } }
    public override int MinRequiredPasswordLength { get { return 1; } }
    public override int PasswordAttemptWindow { get { return 10; } }
    public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Clear; } }
    public override string PasswordStrengthRegularExpression { get { return ""; } }
    public override bool RequiresQuestionAndAnswer { get { return false; } }
    public override bool RequiresUniqueEmail { get { return false; } }
    public override bool ChangePassword(string u, string o, string n) { throw new NotSupportedException(); }
    public override bool ChangePasswordQuestionAndAnswer(string u, string p, string q, string a) { throw new NotSupportedException(); }
    public override MembershipUser CreateUser(string u, string p, string e, string q, string a, bool ok, object k, out MembershipCreateStatus s) { throw new NotSupportedException(); }
    public override bool DeleteUser(string u, bool d) { throw new NotSupportedException(); }
    public override MembershipUserCollection FindUsersByEmail(string e, int i, int s, out int t) { throw new NotSupportedException(); }
    public override MembershipUserCollection FindUsersByName(string n, int i, int s, out int t) { throw new NotSupportedException(); }
    public override MembershipUserCollection GetAllUsers(int i, int s, out int t) { throw new NotSupportedException(); }
    public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
    public override string GetPassword(string u, string a) { throw new NotSupportedException(); }
    public override MembershipUser GetUser(string u, bool o) { throw new NotSupportedException(); }
    public override MembershipUser GetUser(object k, bool o) { throw new NotSupportedException(); }
    public override string GetUserNameByEmail(string e) { throw new NotSupportedException(); }
    public override string ResetPassword(string u, string a) { throw new NotSupportedException(); }
    public override bool UnlockUser(string u) { throw new NotSupportedException(); }
    public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }
  }
}
