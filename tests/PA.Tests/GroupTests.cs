using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;
using Xunit;

namespace PA.Tests
{
    /// <summary>User groups, membership and permissions, as the groups editor saves them.</summary>
    public class GroupTests
    {
        /// <summary>
        /// Runs once for each database kind that Db.Kinds yields, so every step below repeats
        /// against each kind.
        /// </summary>
        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void GroupMembershipGrantsPermissions(string kind)
        {
            // Db.Use comes first because every later save, login and permission check works
            // against the kind it selected.
            Db.Use(kind);
            USERGROUP group = USERGROUP.NewUSERGROUP();
            group.Name = Db.Unique("Grupo ");
            group.Active = true;
            // Save returns the object to keep using, so group is reassigned and later reads of
            // group.Id come from the saved group.
            group = group.Save();
            // Only member joins the group; other stays outside it and later serves as the user who
            // is denied.
            User member = UserTests.NewUser("m1"), other = UserTests.NewUser("o1");
            UserXGroup uxg = UserXGroup.NewUserXGroup(member.Id);
            uxg.GroupId = group.Id;
            uxg.GroupName = group.Name;
            uxg.Related = true;
            cmdUpdateMultipleUserXGroups.Execute(new List<UserXGroup> { uxg });

            // The evaluation, schema and report permissions that MainViewModel, EvalListVM and SCHAListVM check, each given as the group editor offers it, as
            // declared (SystemObject.GetSystemObjectList reads the declarations, also ClientPA's, whose types need WPF to load here).
            MemberInfo[] declared = { typeof(EVAL), typeof(SCHA), typeof(SCHA).GetMethod("DeleteSCHA"), typeof(SCHAEditorVM).GetMethod("Save"),
                typeof(SCHAEditorVM).GetMethod("ExportSCHA"), typeof(SCHAImporter).GetMethod("ImportSCHA"), typeof(cmdRegisterScha).GetMethod("Execute"),
                typeof(NotesReportCRVM), typeof(DiscReportCRRPVM), typeof(EvaluatedAVGChartVM), typeof(EvalComparisonChartVM),
                typeof(EvaluatedAVGReportVM), typeof(EvaluatorsDiscReportVM), typeof(WarningsReportVM) };
            // Each declared member's NeedsAuthorizationAttribute becomes one Permission of the
            // group. The array holds 14 members, which gives the count of 14 asserted after
            // saving. A member without the attribute would yield null, and the copy below would
            // throw.
            foreach (NeedsAuthorizationAttribute na in declared.Select(m => m.GetCustomAttribute<NeedsAuthorizationAttribute>()))
            {
                Permission p = Permission.NewPermission(group.Id);
                (p.EntityName, p.MemberName, p.EntityType, p.PermissionTypes) = (na.EntityName, na.MemberName, na.EntityType, na.PermissionTypes);
                group.Permissions.AddItem(p);
            }
            group = group.Save();
            // Permissions are refreshed after the second save so that the checks below see what
            // was just stored.
            SystemObject.RefreshAllPermissions();

            Assert.Contains(colUserXGroup.GetcolUserXGroup(group.Id), x => x.UserId == member.Id);
            Assert.Equal(member.Id, colUSER.GetcolUSER(GetColUSERCriteria.ForUserGroups, group.Id).Single().Id);
            Assert.Contains(colUSERGROUP.GetcolUSERGROUP(), g => g.Id == group.Id && g.Permissions.Count == 14);
            Db.LogIn(member.LoginId, "m1");
            // This builds 16 checks. Seven are reports with an empty member and All. Five are
            // Execute checks whose entity and member share the same text. Four are permission
            // kinds on the schema entity.
            var checks = new[] { "Relatório geral de notas em avaliação", "Relatório geral de avaliação com orientações", "Gráficos de médias em avaliação",
                "Gráficos de evolução de notas de avaliados", "Relatório de médias em avaliação", "Discrepâncias entre avaliadores principais e auxiliares",
                "Relatório de tarefas pendentes em avaliação" }.Select(r => (r, "", PermissionTypes.All))
                .Concat(new[] { "Exportar esquema", "Importar esquema", "Editar esquemas próprios", "Excluir esquemas próprios", "Registrar esquema" }.Select(t => (t, t, PermissionTypes.Execute)))
                .Concat(new[] { PermissionTypes.Read | PermissionTypes.Update | PermissionTypes.Delete, PermissionTypes.Create, PermissionTypes.Update, PermissionTypes.Delete }
                    .Select(k => ("Esquema de avaliação", "", k)));
            // Negating the check inside DoesNotContain means every one of the 16 tuples must pass
            // for the member.
            Assert.DoesNotContain(checks, c => !SystemObject.CheckPermission(c.Item1, c.Item2, c.Item3));
            Assert.True(SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Create));
            Assert.True(SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Delete));
            // Company information is expected to stay denied to the member, since the group's
            // permissions are meant to grant only what was declared above.
            Assert.False(SystemObject.CheckPermission("Informações da empresa"));
            // Someone outside the group gets no evaluation process permission at all. ADMIN does
            // see company information, which shows that the earlier denial came from the member's
            // permissions.
            Db.LogIn(other.LoginId, "o1");
            Assert.False(SystemObject.CheckPermission("Processo de avaliação"));
            Db.LogIn("ADMIN", "ADMIN");
            Assert.True(SystemObject.CheckPermission("Informações da empresa"));

            // The link is marked old and unrelated, so the same update command that added the
            // membership now removes it, as the first assertion below checks.
            uxg.MarkMeOld();
            uxg.Related = false;
            cmdUpdateMultipleUserXGroups.Execute(new List<UserXGroup> { uxg });
            cmdDeleteMultipleUSERGROUPs.Execute(new List<USERGROUP> { group });
            Assert.DoesNotContain(colUserXGroup.GetcolUserXGroup(member.Id, true), x => x.GroupId == group.Id);
            Assert.DoesNotContain(colUSERGROUP.GetcolUSERGROUP(), g => g.Id == group.Id);
        }
    }
}
