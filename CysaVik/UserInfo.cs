/*
 * Collects the current user's identity. ReadUserData fills CurrentName and CurrentEmailAddress
 * from a domain account lookup, falling back to the machine's accounts or the current local
 * account, and then sets UserName from the environment. ReadUserInfo runs that lookup, optionally
 * on a separate STA thread it does not wait for. It then sets DefaultEmailAddress from the first
 * mail account's SMTP address, through Redemption or Outlook's current user. Results are stored on
 * the shared Instance, so with the thread option the name fields can be filled after ReadUserInfo
 * has returned.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Redemption;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace CysaVik
{
    /// <summary>
    /// Used for retrieving and providing user information.
    /// </summary>
    public class UserInfo
    {
        // singleton
        public static readonly UserInfo Instance = new UserInfo();

        /// <summary>
        /// Defines all possible information fields which correspond to the fields in the user settings dialog in the main window.
        /// </summary>
        public enum Placeholders
        {
            DefaultEmailAddress,// Default email address. (... of the logged in windows user and the one set in Windows.)
            UserName,           // User name of the logged in windows user.
            CurrentName,        // Name of the logged in windows user (as defined in [Technical Settings/LDAP Queries/UserName])
            CurrentEmailAddress // Email of the logged in windows user.
        }

        public string DefaultEmailAddress { get; set; }

        public string UserName { get; set; }

        public string CurrentName { get; set; }

        public string CurrentEmailAddress { get; set; }

        public void ReadUserInfo(Application outlookApplication, RDOSession session, bool useThread = false)
        {
            if (useThread)
            {
                Thread t = new Thread(()=>
                {
                    ReadUserData();
                });
                // SetApartmentState must be called before Start, so the thread becomes STA before
                // it runs ReadUserData.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();

            }
            else
            {
                ReadUserData();
            }

            if (Options.Instance.Outlook.UseRedemption)
            {
                // Failures outside the retry loops, such as creating the session, are swallowed
                // and leave DefaultEmailAddress as it was.
                try
                {
                    // A session is created only when none was passed in. Attaching Outlook's
                    // MAPIOBJECT is tried up to 5 times, 300 ms apart, and the loop simply ends if
                    // every attempt fails.
                    if (session == null)
                    {
                        session = RedemptionLoader.new_RDOSession();
                        for (var intTry = 0; intTry < 5; intTry++ )
                        {
                            try
                            {
                                session.MAPIOBJECT = outlookApplication.Session.MAPIOBJECT;
                                break;
                            }
                            catch (Exception)
                            {
                                Thread.Sleep(300);
                            }
                        }
                    }

                    // Up to 15 attempts, sleeping 300 ms only after an exception; when the account
                    // list is empty, the next attempt follows at once. The collection is 1-based,
                    // so [1] is the first mail account in the configured order.
                    for (var intTry = 0; intTry < 15; intTry++)
                    {
                        try
                        {
                            var accounts = session.Accounts.GetOrder(rdoAccountCategory.acMail);
                            if (accounts.Count > 0)
                            {
                                DefaultEmailAddress = accounts[1].CurrentUser.SMTPAddress;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(300);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Up to 15 attempts, 300 ms apart. After a failure, continue skips the break; the
                // first success ends the loop.
                for (var intTry = 0; intTry < 15; intTry++)
                {
                    try
                    {
                        DefaultEmailAddress = MailWrapper.GetSMTPAddress(outlookApplication.Session.CurrentUser.AddressEntry);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(300);
                        continue;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Tries the domain first. It sets the AppDomain principal policy to WindowsPrincipal so
        /// Thread.CurrentPrincipal holds the Windows identity, looks that name up in the domain,
        /// and then sets the policy to UnauthenticatedPrincipal. Any exception moves to the
        /// fallback in the catch.
        /// </summary>
        private void ReadUserData()
        {
            WindowsPrincipal windowsPrincipal = null;
            try
            {
                Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                windowsPrincipal = Thread.CurrentPrincipal as WindowsPrincipal;

                using (var context = new PrincipalContext(ContextType.Domain))
                {
                    var userPrincipal = UserPrincipal.FindByIdentity(context, windowsPrincipal.Identity.Name);
                    var displayName = userPrincipal.DisplayName; ;
                    var userName = userPrincipal.Name;
                    // Keeps only the part after the last backslash, so "X\y" gives "y"; a name
                    // without a backslash is used whole.
                    CurrentName = userName.Contains("\\")
                        ? userName.Split(new char[] {'\\'}).Last()
                        : userName;
                    CurrentEmailAddress = userPrincipal.EmailAddress;
                }
                Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.UnauthenticatedPrincipal);
            }
            catch
            {
                try
                {
                    // A null windowsPrincipal means the principal was never obtained, so the
                    // current local account from UserPrincipal.Current is used. Otherwise the same
                    // identity name is looked up in the machine's local accounts.
                    if (windowsPrincipal == null)
                    {
                        // Neither a windows account => Try local account
                        var principal = UserPrincipal.Current;
                        var displayName = principal.DisplayName;
                        var userName = principal.Name;
                        CurrentName = userName.Contains("\\")
                            ? userName.Split(new char[] { '\\' }).Last()
                            : userName;
                        CurrentEmailAddress = principal.EmailAddress;
                    }
                    else
                    {
                        using (var context = new PrincipalContext(ContextType.Machine))
                        {
                            var userPrincipal = UserPrincipal.FindByIdentity(context, windowsPrincipal.Identity.Name);
                            var displayName = userPrincipal.DisplayName;
                            var userName = userPrincipal.Name;
                            CurrentName = userName.Contains("\\")
                                ? userName.Split(new char[] {'\\'}).Last()
                                : userName;
                            CurrentEmailAddress = userPrincipal.EmailAddress;
                            Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.UnauthenticatedPrincipal);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // If the fallback also fails, the error is logged and CurrentName and
                    // CurrentEmailAddress keep their earlier values.
                    ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                }
            }

            // Set after either lookup path, whether or not the directory lookups succeeded.
            UserName = Environment.UserName;
        }
    }
}
