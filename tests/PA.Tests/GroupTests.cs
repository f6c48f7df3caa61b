using System.Collections.Generic;
using System.Linq;
using BusinessPA.BusObjects;
using Xunit;

namespace PA.Tests
{
    /// <summary>Job 19: user groups, membership and permissions, as the groups editor saves them.</summary>
    public class GroupTests
    {
        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void GroupMembershipGrantsPermissions(string kind)
        {
            Db.Use(kind);
            USERGROUP group = USERGROUP.NewUSERGROUP();
            group.Name = Db.Unique("Grupo ");
            group.Active = true;
            group = group.Save();
            User member = UserTests.NewUser("m1"), other = UserTests.NewUser("o1");
            UserXGroup uxg = UserXGroup.NewUserXGroup(member.Id);
            uxg.GroupId = group.Id;
            uxg.GroupName = group.Name;
            uxg.Related = true;
            cmdUpdateMultipleUserXGroups.Execute(new List<UserXGroup> { uxg });

            Permission permission = Permission.NewPermission(group.Id);
            permission.EntityName = "Processo de avaliação";
            permission.EntityType = EntityTypes.Sheet;
            permission.MemberName = "";
            permission.PermissionTypes = PermissionTypes.Fetch | PermissionTypes.Create;
            group.Permissions.AddItem(permission);
            group = group.Save();
            SystemObject.RefreshAllPermissions();

            Assert.Contains(colUserXGroup.GetcolUserXGroup(group.Id), x => x.UserId == member.Id);
            Assert.Contains(colUSERGROUP.GetcolUSERGROUP(), g => g.Id == group.Id && g.Permissions.Count == 1);
            Db.LogIn(member.LoginId, "m1");
            Assert.True(SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Create));
            Assert.False(SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Delete));
            Assert.False(SystemObject.CheckPermission("Informações da empresa"));
            Db.LogIn(other.LoginId, "o1");
            Assert.False(SystemObject.CheckPermission("Processo de avaliação"));
            Db.LogIn("ADMIN", "ADMIN");
            Assert.True(SystemObject.CheckPermission("Informações da empresa"));

            uxg.MarkMeOld();
            uxg.Related = false;
            cmdUpdateMultipleUserXGroups.Execute(new List<UserXGroup> { uxg });
            cmdDeleteMultipleUSERGROUPs.Execute(new List<USERGROUP> { group });
            Assert.DoesNotContain(colUserXGroup.GetcolUserXGroup(member.Id, true), x => x.GroupId == group.Id);
            Assert.DoesNotContain(colUSERGROUP.GetcolUSERGROUP(), g => g.Id == group.Id);
        }
    }
}
