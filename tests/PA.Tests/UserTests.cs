/*
 * Checks, for each database kind, password change, password recovery, user validation, and users
 * moved between organisational units. NewUser is the shared helper, also used by the group, login
 * and report tests: it saves an active user whose login id and customer code are the same unique
 * value. Table quotes the USER table name for raw SQL on each database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using Xunit;

namespace PA.Tests
{
    /// <summary>Recover and change a password; users and organisational units.</summary>
    public class UserTests
    {
        /// <summary>A user as the user editor saves one (User.NewUser, then the view model's save).</summary>
        public static User NewUser(string password, string uaId = null, bool isAdmin = false)
        {
            User u = User.NewUser();
            u.LoginId = u.CustomerCode = Db.Unique("u");
            u.Name = "Usuário " + u.LoginId;
            u.NewPassword = u.ConfirmationPassword = password;
            u.Active = true;
            u.IsAdmin = isAdmin;
            // When uaId is null, the unit stays as User.NewUser left it.
            if (uaId != null)
                u.IdUnidadeAdministrativa = uaId;
            return u.Save();
        }

        /// <summary>
        /// Double quotes are used for PostgreSQL, backticks for MySQL, and brackets otherwise.
        /// </summary>
        static string Table(string kind) => kind == "PostgreSQL" ? "\"USER\"" : kind == "MySQL" ? "`USER`" : "[USER]";

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void ChangePasswordThenLogInAgain(string kind)
        {
            Db.Use(kind);
            User created = NewUser("velha1");
            User user = ((MyIdentity)Db.LogIn(created.LoginId, "velha1").Identity).User;

            user.OldPassword = "errada";
            user.NewPassword = user.ConfirmationPassword = "nova123";
            // A wrong old password makes the user invalid, and Save throws. With the right old
            // password, Save succeeds.
            Assert.False(user.IsValid);
            Assert.ThrowsAny<Exception>(() => user.Save());

            user.OldPassword = "velha1";
            user.Save();

            // Column names are quoted only on PostgreSQL.
            string quote = kind == "PostgreSQL" ? "\"" : "";
            // The stored Password column reads back as a fixed integer, not the text "nova123".
            Assert.Equal(1789368993, Convert.ToInt32(Db.Exec(kind, $"SELECT {quote}Password{quote} FROM {Table(kind)} WHERE {quote}Id{quote}='{user.Id}'")));
            Assert.True(Db.LogIn(user.LoginId, "nova123").Identity.IsAuthenticated);
            Assert.False(Db.LogIn(user.LoginId, "velha1").Identity.IsAuthenticated);
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void RecoverPassword(string kind)
        {
            Db.Use(kind);
            User user = User.NewUser();
            user.LoginId = user.CustomerCode = Db.Unique("r");
            user.Name = "Recupera";
            user.NewPassword = user.ConfirmationPassword = "segredo";
            user.PasswordRecoveryQuestion = "Cor preferida?";
            // A recovery question with no answer fails validation; setting the answer and its
            // confirmation lets the user save.
            Assert.False(user.IsValid);
            user.PasswordRecoveryAnswer = user.PasswordRecoveryAnswerConfirmation = "Azul";
            user.Save();

            PSWRecoveryInfoData info = cmdGetPSWRecoveryInfo.Execute(user.LoginId);

            Assert.Equal("Cor preferida?", info.PasswordRecoveryQuestion);
            Assert.Equal("Azul", info.PasswordRecoveryAnswer);
            // The recovery data returns the question, the answer and the password as they were
            // entered. An unknown login id gives null.
            Assert.Equal("segredo", info.Password);
            Assert.Null(cmdGetPSWRecoveryInfo.Execute(Db.Unique("x")));
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void UsersAndOrgUnits(string kind)
        {
            Db.Use(kind);
            UnidadeAdministrativa root = cmdGetUnidadeAdministrativaRaiz.Execute();
            Assert.True(root.IsRoot);
            UnidadeAdministrativa ua = UnidadeAdministrativa.NewUnidadeAdministrativa(root.Id);
            ua.Nome = Db.Unique("Setor ");
            ua = ua.Save();
            User a = NewUser("a1", ua.Id), b = NewUser("b1", ua.Id);

            User invalid = User.NewUser();
            invalid.LoginId = invalid.CustomerCode = Db.Unique("i");
            invalid.NewPassword = invalid.ConfirmationPassword = "x";
            // With no Name set, this user fails validation.
            Assert.False(invalid.IsValid);

            a.Name = "Renomeado";
            a = a.Save();
            Assert.Equal("Renomeado", User.GetUser(a.Id).Name);
            Assert.Equal(new[] { a.Id, b.Id }.OrderBy(x => x), UnidadeAdministrativa.GetUsers(ua.Id).Select(u => u.Id).OrderBy(x => x));

            Assert.Contains(colUSER.GetcolUSER(), u => u.Id == b.Id);

            UnidadeAdministrativa other = UnidadeAdministrativa.NewUnidadeAdministrativa(root.Id);
            other.Nome = Db.Unique("Setor ");
            other = other.Save();
            b.IdUnidadeAdministrativa = other.Id; // a user pasted into another unit, the unit pasted under the first
            cmdUpdateMultipleUsers.Execute(new List<User> { b });
            other.IdPai = ua.Id;
            cmdUpdateMultipleUnidadesAdministrativas.Execute(new List<UnidadeAdministrativa> { other });
            // After the move, only a remains in ua, and the other unit is listed as ua's child.
            Assert.Equal(new[] { a.Id }, UnidadeAdministrativa.GetUsers(ua.Id).Select(u => u.Id));
            Assert.Equal(new[] { other.Id }, colUnidadeAdministrativa.GetcolUnidadeAdministrativa(ua.Id).Select(u => u.Id));
            // At least one active admin exists, such as ADMIN.
            Assert.True(cmdCountActiveAdminUsers.Execute() >= 1);

            cmdDeleteMultipleUsers.Execute(new List<User> { a, b });
            // The child unit is passed before ua, its parent.
            cmdDeleteMultipleUnidadesAdministrativas.Execute(new List<UnidadeAdministrativa> { other, ua });

            Assert.Empty(UnidadeAdministrativa.GetUsers(ua.Id));
            Assert.DoesNotContain(colUSER.GetcolUSER(), u => u.Id == a.Id);
            // Reading a deleted unit throws.
            Assert.ThrowsAny<Exception>(() => UnidadeAdministrativa.GetUnidadeAdminstrativa(ua.Id));
        }
    }
}
