/*
 * Opens one remote PowerShell session to Exchange, using an administrator name, password and
 * endpoint URI read from the application settings. It then runs New-Mailbox in that session once
 * per CreateLiveMailbox call. InitializeRunspace has to succeed before CreateLiveMailbox, because
 * CreateLiveMailbox reuses the shared runspace field, and CloseRunspace ends the session. The two
 * methods that return strings report failure as text instead of throwing; an empty string means
 * success.
 */
using System;
using System.Configuration;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace ExchangePowerShellWrapper
{
    /// <summary>
    /// Creates mailboxes through Exchange's remote PowerShell
    /// </summary>
    public class PowerShellWrapper
    {
        private Runspace runspace;

        public string InitializeRunspace()
        {
            try
            {
                // If the livePassword setting is missing, ToSecureString loops over a null string
                // and throws, and that exception's message becomes the return value.
                PSCredential credential = new PSCredential(ConfigurationManager.AppSettings["liveAdmin"], ToSecureString(ConfigurationManager.AppSettings["livePassword"]));
                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(ConfigurationManager.AppSettings["powerShellUri"]), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credential);
                connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                runspace = RunspaceFactory.CreateRunspace(connectionInfo);
                runspace.Open();
                return String.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string CreateLiveMailbox(string name, string windowsLiveId, int resetPassword, string password, string displayName, string firstName, string lastName)
        {
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("New-Mailbox")
                        .AddParameter("Name", name)
                        .AddParameter("WindowsLiveID", windowsLiveId)
                        .AddParameter("ResetPasswordOnNextLogon", resetPassword == 1)
                        .AddParameter("Password", ToSecureString(password))
                        .AddParameter("DisplayName", displayName)
                        .AddParameter("FirstName", firstName)
                        .AddParameter("LastName", lastName);
                    ps.Invoke();
                    // Only the first error record is returned, so a cmdlet that writes several
                    // errors reports just the first one. A cmdlet that writes none counts as
                    // success.
                    return ps.Streams.Error.Count > 0 ? ps.Streams.Error[0].ToString() : String.Empty;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void CloseRunspace()
        {
            // The check covers a wrapper whose InitializeRunspace was never called, or failed
            // before the runspace was created. The field is not cleared afterwards.
            if (runspace != null) runspace.Close();
        }

        private static SecureString ToSecureString(string value)
        {
            SecureString secure = new SecureString();
            foreach (char c in value) secure.AppendChar(c);
            return secure;
        }
    }
}
