/*
 * Looks users up through a directory provider that reads a tab-separated file named by
 * AD_USERS_FILE, by UPN or by domain and name. The tests also check what an unknown user produces
 * in each form.
 */
using ADFS_Plugin.ActiveDirectory;
using ADFS_Plugin.Exceptions;
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using Xunit;

namespace Tests
{
    public class DirectoryTests
    {
        static DirectoryTests()
        {
            // The static constructor writes this file once, before any test runs. Per the
            // assertions, the columns are UPN, account name, mail and SID.
            var users = Path.Combine(Path.GetTempPath(), "adfs-plugin-tests-users.tsv");
            File.WriteAllText(users, "alice@corp.example\talice\talice.mail@corp.example\tS-1-5-21-1-2-3-1105\n");
            Environment.SetEnvironmentVariable("AD_USERS_FILE", users);
        }

        [Theory]
        [InlineData("ALICE@corp.example")]
        [InlineData(@"CORP\alice")]
        public void UsersAreFoundByUpnOrDomainAndName(string login)
        {
            // Both logins resolve to the same record, and the UPN match ignores case.
            // RublonUsername is always the stored UPN, not the login that was given.
            var user = new ActiveDirectoryUserDataProvider(null).Get(login);
            Assert.Equal("alice@corp.example", user.RublonUsername);
            Assert.Equal("alice.mail@corp.example", user.Email);
            Assert.Equal("S-1-5-21-1-2-3-1105", user.SID);
        }

        [Fact]
        public void InternalProviderReturnsNullForAnUnknownUser()
        {
            Assert.Null(new InternalADUserDataProvider().FindUserPrincipal("nobody", IdentityType.SamAccountName));
        }

        [Fact]
        public void UnknownUpnGoesOnWithoutDirectoryDataButAnUnknownNameStops()
        {
            // An unknown UPN still yields a user, named by the login and with an empty email; an
            // unknown domain and name throws instead.
            var user = new ActiveDirectoryUserDataProvider(null).Get("nobody@corp.example");
            Assert.Equal("nobody@corp.example", user.RublonUsername);
            Assert.Equal("", user.Email);
            Assert.Throws<CanNotGetUserDataException>(() => new ActiveDirectoryUserDataProvider(null).Get(@"CORP\nobody"));
        }
    }
}
