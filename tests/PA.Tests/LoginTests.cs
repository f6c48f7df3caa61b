/*
 * Checks, for each database kind, that once every row of the USER table is deleted, a new Login
 * offers ADMIN/ADMIN and logs in an authenticated admin. A differently cased password, a
 * deactivated user and an unknown login id are all refused.
 */
using BusinessPA.BusObjects;
using Xunit;

namespace PA.Tests
{
    /// <summary>Log in, on the first start of an empty database.</summary>
    public class LoginTests
    {
        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void FirstStartMakesTheDefaultUserAndAdminLogsIn(string kind)
        {
            Db.Use(kind);
            // The table name is quoted per database: double quotes for PostgreSQL, backticks for
            // MySQL, brackets with "DELETE *" otherwise.
            Db.Exec(kind, kind == "PostgreSQL" ? "DELETE FROM \"USER\"" : kind == "MySQL" ? "DELETE FROM `USER`" : "DELETE * FROM [USER]");

            Login login = Login.NewLogin();

            Assert.Equal("ADMIN", login.LoginId);
            Assert.Equal("ADMIN", login.Password);
            MyPrincipal principal = login.DoLogin();
            Assert.True(principal.Identity.IsAuthenticated);
            Assert.True(((MyIdentity)principal.Identity).User.IsAdmin);
            Assert.False(Db.LogIn("ADMIN", "admin").Identity.IsAuthenticated);
            User off = UserTests.NewUser("pw");
            off.Active = false;
            off.Save();
            Assert.All(new[] { off.LoginId, Db.Unique("x") }, id => Assert.False(Db.LogIn(id, "pw").Identity.IsAuthenticated)); // deactivated, unknown
        }
    }
}
